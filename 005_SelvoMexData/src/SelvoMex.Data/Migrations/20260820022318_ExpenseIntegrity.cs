/*
 * Hardens expense data at the database level. Up resets a flag on two system expense categories,
 * then adds check constraints, a partial index over unlocked entries, and a trigger that freezes
 * locked expense entries. Because these rules live in PostgreSQL, they also apply to writes that
 * bypass the EF model. Down drops the trigger before its function, then the constraints and the
 * index. It leaves the category flags as Up set them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260820022318_ExpenseIntegrity")]
    public partial class ExpenseIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This runs only against system categories that still have the flag set, so running it
            // a second time changes nothing.
            migrationBuilder.Sql(
                """
                UPDATE "ExpenseCategory"
                SET "IsDeductibleByDefault" = false
                WHERE "IsSystem" = true
                  AND "LabelFr" IN ('Amortissements', 'À reclasser')
                  AND "IsDeductibleByDefault" = true;
                """);

            // Every month has at least 28 days, so any accepted value is a real date even in
            // February. Adding the constraint fails if an existing row holds 29 to 31.
            migrationBuilder.AddCheckConstraint(
                name: "CK_RecurringExpenseTemplate_DayOfMonth",
                table: "RecurringExpenseTemplate",
                sql: "\"DayOfMonth\" BETWEEN 1 AND 28");

            // The index holds only rows where IsLocked is false. The planner can use it only when
            // a query's predicate implies that filter.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntry_Open",
                table: "ExpenseEntry",
                column: "EntryDate",
                filter: "\"IsLocked\" = false");

            // Existing rows with a zero amount would make this migration fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ExpenseEntry_AmountNotZero",
                table: "ExpenseEntry",
                sql: "\"AmountTtc\" <> 0");

            // Comparing absolute values lets negative entries pass. For example, AmountTtc -120
            // with VatDeductible -20 passes, while 150 against 120 fails. If either value is NULL
            // the check yields NULL, and the row is accepted.
            migrationBuilder.AddCheckConstraint(
                name: "CK_ExpenseEntry_VatWithinAmount",
                table: "ExpenseEntry",
                sql: "abs(\"VatDeductible\") <= abs(\"AmountTtc\")");

            // For a delete, the function returns OLD so that unlocked rows are still removed. On a
            // locked row, it rejects changes to each listed column. IS DISTINCT FROM treats NULL
            // to NULL as unchanged but NULL to a value as a change. Columns not listed may still
            // change. Going from false to true is allowed, but true to false is rejected.
            migrationBuilder.Sql(
                """
                CREATE FUNCTION "fn_ExpenseEntry_LockedIsFinal"() RETURNS trigger
                LANGUAGE plpgsql AS $guard$
                BEGIN
                    IF TG_OP = 'DELETE' THEN
                        IF OLD."IsLocked" THEN
                            RAISE EXCEPTION
                                'ExpenseEntry %: mois cloture, la correction est une contre-passation (RG-M08-004)',
                                OLD."Id" USING ERRCODE = 'FC008';
                        END IF;
                        RETURN OLD;
                    END IF;

                    IF OLD."IsLocked" AND (
                           NEW."AmountTtc"                IS DISTINCT FROM OLD."AmountTtc"
                        OR NEW."VatDeductible"            IS DISTINCT FROM OLD."VatDeductible"
                        OR NEW."EntryDate"                IS DISTINCT FROM OLD."EntryDate"
                        OR NEW."ExpenseCategoryId"        IS DISTINCT FROM OLD."ExpenseCategoryId"
                        OR NEW."SupplierId"               IS DISTINCT FROM OLD."SupplierId"
                        OR NEW."Label"                    IS DISTINCT FROM OLD."Label"
                        OR NEW."PieceRef"                 IS DISTINCT FROM OLD."PieceRef"
                        OR NEW."IsDeductible"             IS DISTINCT FROM OLD."IsDeductible"
                        OR NEW."ReversalOfExpenseEntryId" IS DISTINCT FROM OLD."ReversalOfExpenseEntryId"
                        OR NEW."CreatedAtUtc"             IS DISTINCT FROM OLD."CreatedAtUtc"
                        OR NEW."CreatedByUserId"          IS DISTINCT FROM OLD."CreatedByUserId")
                    THEN
                        RAISE EXCEPTION
                            'ExpenseEntry %: ligne verrouillee par la cloture mensuelle (RG-M08-004)',
                            OLD."Id" USING ERRCODE = 'FC008';
                    END IF;

                    -- Le verrou lui-même ne va que dans un sens. FiscalPeriodLock est append-only
                    -- (06 §2.14) : rien ne déverrouille un mois clos, et une ligne qui redeviendrait
                    -- ouverte rouvrirait un exercice que le comptable a signé.
                    IF OLD."IsLocked" AND NOT NEW."IsLocked" THEN
                        RAISE EXCEPTION
                            'ExpenseEntry %: un mois cloture ne se rouvre pas (RG-M08-004)',
                            OLD."Id" USING ERRCODE = 'FC008';
                    END IF;

                    RETURN NEW;
                END;
                $guard$;
                """);

            // A BEFORE trigger lets the function abort the statement, or pass the row on by
            // returning it, before the change is written.
            migrationBuilder.Sql(
                """
                CREATE TRIGGER "trg_ExpenseEntry_LockedIsFinal"
                BEFORE UPDATE OR DELETE ON "ExpenseEntry"
                FOR EACH ROW EXECUTE FUNCTION "fn_ExpenseEntry_LockedIsFinal"();
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // PostgreSQL will not drop a function that a trigger still uses, so the trigger goes
            // first.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_ExpenseEntry_LockedIsFinal"" ON ""ExpenseEntry"";");

            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""fn_ExpenseEntry_LockedIsFinal""();");

            migrationBuilder.DropCheckConstraint(
                name: "CK_RecurringExpenseTemplate_DayOfMonth",
                table: "RecurringExpenseTemplate");

            migrationBuilder.DropIndex(
                name: "IX_ExpenseEntry_Open",
                table: "ExpenseEntry");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ExpenseEntry_AmountNotZero",
                table: "ExpenseEntry");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ExpenseEntry_VatWithinAmount",
                table: "ExpenseEntry");
        }
    }
}
