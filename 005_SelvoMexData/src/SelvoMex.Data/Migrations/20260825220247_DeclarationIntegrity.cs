/*
 * Adds PostgreSQL integrity rules to the Declaration and G50Line tables: a check constraint that
 * orders PaidDate against FiledDate, and row-level triggers that freeze a declaration and its
 * lines once its Status leaves 1. Up creates each plpgsql function before the trigger that runs
 * it, and Down removes triggers before their functions, then the constraint. Every refusal is
 * raised with SQLSTATE FC012.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <summary>
    /// Les garde-fous de la declaration, places la ou ils ne peuvent pas
    /// echapper (RG-M15-008, RG-M15-015, RG-M15-016).
    /// </summary>
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260825220247_DeclarationIntegrity")]
    public partial class DeclarationIntegrity : Migration
    {
        /// <summary>
        /// Each function has to exist before its CREATE TRIGGER, since EXECUTE FUNCTION names it.
        /// In the declaration guard, a DELETE passes only when the old Status is 1. An UPDATE of a
        /// row whose old Status is 1 passes unchecked, even if it changes content and Status
        /// together. Otherwise Type, PeriodKey, FiscalProfileId, TotalAmount and PayloadJson must
        /// stay the same, with PayloadJson compared by IS DISTINCT FROM so that null against null
        /// counts as equal. Status may not drop: 2 to 3 passes, but 3 to 2 raises. FiledDate and
        /// PaidDate are not checked by the trigger.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Throws before any operation is queued on the builder.
            ArgumentNullException.ThrowIfNull(migrationBuilder);

            // Coherence de l'echeancier (RG-M15-008) : le paiement ne precede
            // pas le depot ; une date absente ne bloque rien.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Declaration_Dates",
                table: "Declaration",
                sql: "\"PaidDate\" IS NULL OR \"FiledDate\" IS NULL OR \"PaidDate\" >= \"FiledDate\"");

            // --- RG-M15-015 : apres generation, la declaration n'est plus
            // corrigee par modification ni supprimee ; seul son statut avance
            // (RG-M15-016). Tant qu'elle est en brouillon (Status = 1), tout
            // reste permis.
            migrationBuilder.Sql(
                """
                CREATE FUNCTION "fn_Declaration_AppendOnly"() RETURNS trigger
                LANGUAGE plpgsql AS $guard$
                BEGIN
                    IF (TG_OP = 'DELETE') THEN
                        IF (OLD."Status" <> 1) THEN
                            RAISE EXCEPTION
                                'Declaration %/% : une declaration generee ne se supprime pas (RG-M15-015)',
                                OLD."Type", OLD."PeriodKey" USING ERRCODE = 'FC012';
                        END IF;
                        RETURN OLD;
                    END IF;

                    IF (OLD."Status" = 1) THEN
                        RETURN NEW;
                    END IF;

                    IF (NEW."Type" <> OLD."Type"
                        OR NEW."PeriodKey" <> OLD."PeriodKey"
                        OR NEW."FiscalProfileId" <> OLD."FiscalProfileId"
                        OR NEW."TotalAmount" <> OLD."TotalAmount"
                        OR NEW."PayloadJson" IS DISTINCT FROM OLD."PayloadJson") THEN
                        RAISE EXCEPTION
                            'Declaration %/% : le contenu est fige des la generation (RG-M15-015)',
                            OLD."Type", OLD."PeriodKey" USING ERRCODE = 'FC012';
                    END IF;

                    IF (NEW."Status" < OLD."Status") THEN
                        RAISE EXCEPTION
                            'Declaration %/% : le statut ne recule pas (RG-M15-016)',
                            OLD."Type", OLD."PeriodKey" USING ERRCODE = 'FC012';
                    END IF;

                    RETURN NEW;
                END;
                $guard$;
                """,
                suppressTransaction: false);

            // Because the trigger is BEFORE, an exception from the function aborts the statement
            // before the row changes. Because it is FOR EACH ROW, a multi-row UPDATE or DELETE is
            // refused as soon as any one row fails.
            migrationBuilder.Sql(
                """
                CREATE TRIGGER "trg_Declaration_AppendOnly"
                BEFORE UPDATE OR DELETE ON "Declaration"
                FOR EACH ROW EXECUTE FUNCTION "fn_Declaration_AppendOnly"();
                """,
                suppressTransaction: false);

            // Les rubriques suivent le statut de leur declaration : figees des
            // la generation. Une declaration disparue (suppression en cascade
            // de ses lignes) laisse passer.
            migrationBuilder.Sql(
                """
                CREATE FUNCTION "fn_G50Line_AppendOnly"() RETURNS trigger
                LANGUAGE plpgsql AS $guard$
                DECLARE
                    v_status integer;
                BEGIN
                    SELECT "Status" INTO v_status FROM "Declaration" WHERE "Id" = OLD."DeclarationId";

                    -- Declaration disparue : la cascade est a l'oeuvre, laisser passer.
                    IF (v_status IS NULL OR v_status = 1) THEN
                        RETURN COALESCE(NEW, OLD);
                    END IF;

                    RAISE EXCEPTION
                        'G50Line % : les rubriques d''une declaration generee sont figees (RG-M15-015)',
                        OLD."RubricCode" USING ERRCODE = 'FC012';
                END;
                $guard$;
                """,
                suppressTransaction: false);

            // The line guard reads the parent Status through OLD.DeclarationId. If no parent row
            // is found, or its Status is 1, it returns COALESCE(NEW, OLD). That is NEW for an
            // UPDATE and OLD for a DELETE, and either one lets the operation proceed. Any other
            // Status raises FC012 and names the line's RubricCode.
            migrationBuilder.Sql(
                """
                CREATE TRIGGER "trg_G50Line_AppendOnly"
                BEFORE UPDATE OR DELETE ON "G50Line"
                FOR EACH ROW EXECUTE FUNCTION "fn_G50Line_AppendOnly"();
                """,
                suppressTransaction: false);
        }

        /// <summary>
        /// Reverses Up in the opposite order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Same guard as in Up: fails before anything is queued.
            ArgumentNullException.ThrowIfNull(migrationBuilder);

            // Each trigger is dropped before its function, because PostgreSQL will not drop a
            // function while a trigger still depends on it. IF EXISTS lets the rollback run even
            // when the object is already gone.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_G50Line_AppendOnly"" ON ""G50Line"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""fn_G50Line_AppendOnly""();", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_Declaration_AppendOnly"" ON ""Declaration"";", suppressTransaction: false);
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""fn_Declaration_AppendOnly""();", suppressTransaction: false);

            // The date constraint is removed last, after both guards are gone.
            migrationBuilder.DropCheckConstraint(
                name: "CK_Declaration_Dates",
                table: "Declaration");
        }
    }
}
