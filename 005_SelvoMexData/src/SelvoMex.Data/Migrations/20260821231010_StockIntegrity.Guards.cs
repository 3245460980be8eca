/*
 * Adds database-level guards to the stock tables without changing their columns: check constraints
 * on quantities, costs and movement signs, two partial indexes, and three PL/pgSQL functions, each
 * bound to a BEFORE UPDATE OR DELETE row trigger. In Up each function is created before the
 * trigger that calls it, and Down drops every trigger before its function, then removes the
 * constraints and indexes. Every trigger rejection uses SQLSTATE FC010, so callers can recognise a
 * guard failure by that one code. Existing rows must already satisfy the new constraints and the
 * single-draft index, or the migration fails when it runs.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace SelvoMex.Data.Migrations;

/// <summary>
/// Integrite du stock. Aucune colonne ni table n'est ajoutee : seules des
/// contraintes, des index partiels et trois triggers <c>BEFORE</c> se posent.
/// Le registre des mouvements est append-only (RG-M10-018) et un inventaire
/// clos, comme ses lignes de comptage, est definitif (RG-M10-014).
/// </summary>
[DbContext(typeof(SelvoMexDbContext))]
[Migration("20260821231010_StockIntegrity")]
public partial class StockIntegrity : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Comptage jamais negatif et brouillon ouvert unique (RG-M10-014).
        migrationBuilder.AddCheckConstraint(
            name: "CK_StockTakeLine_CountedNotNegative",
            table: "StockTakeLine",
            sql: "\"CountedQty\" IS NULL OR \"CountedQty\" >= 0");

        // The unique index covers only rows whose Status is 1, so at most one take can be a draft
        // at a time; inserting a second draft fails with a unique violation, while rows in any
        // other status are not limited.
        migrationBuilder.CreateIndex(
            name: "IX_StockTake_SingleDraft",
            table: "StockTake",
            column: "Status",
            unique: true,
            filter: "\"Status\" = 1");

        // Type 3 accepts any non-zero quantity, positive or negative, while types 1 and 2 need a
        // strictly positive one. For example, Type 3 with -5 passes, but Type 1 with -5, or any
        // type with 0, fails. Any other non-null Type value fails both branches.
        migrationBuilder.AddCheckConstraint(
            name: "CK_StockMovement_QuantitySign",
            table: "StockMovement",
            sql:
                "(\"Type\" = 3 AND \"Quantity\" <> 0) OR " +
                "(\"Type\" IN (1, 2) AND \"Quantity\" > 0)");

        // Index partiel : la detection d'expiration ne lit que les articles
        // actifs ayant une date d'expiration.
        migrationBuilder.CreateIndex(
            name: "IX_StockItem_Expiring",
            table: "StockItem",
            column: "ExpiryDate",
            filter: "\"ExpiryDate\" IS NOT NULL AND \"IsActive\"");

        // --- Contraintes de la table des articles ---
        migrationBuilder.AddCheckConstraint(
            name: "CK_StockItem_QuantityNotNegative",
            table: "StockItem",
            sql: "\"Quantity\" >= 0");

        migrationBuilder.AddCheckConstraint(
            name: "CK_StockItem_ThresholdNotNegative",
            table: "StockItem",
            sql: "\"AlertThreshold\" >= 0");

        // Unlike the threshold, the unit cost may be left null; only a present value must be zero
        // or more.
        migrationBuilder.AddCheckConstraint(
            name: "CK_StockItem_UnitCostNotNegative",
            table: "StockItem",
            sql: "\"UnitCost\" IS NULL OR \"UnitCost\" >= 0");

        // --- Append-only des mouvements de stock (RG-M10-018) ---
        migrationBuilder.Sql(@"CREATE FUNCTION ""fn_StockMovement_AppendOnly""() RETURNS trigger
LANGUAGE plpgsql AS $guard$
BEGIN
    IF TG_OP = 'DELETE' THEN
        RAISE EXCEPTION
            'StockMovement %: registre append-only, corrigez par un mouvement inverse (RG-M10-018)',
            OLD.""Id"" USING ERRCODE = 'FC010';
    END IF;

    RAISE EXCEPTION
        'StockMovement %: registre append-only, corrigez par une regularisation (RG-M10-018)',
        OLD.""Id"" USING ERRCODE = 'FC010';
END;
$guard$;", suppressTransaction: false);

        // The bound function raises on every call and never returns, so no movement row can be
        // updated or deleted once written. Only the message differs, pointing to an inverse
        // movement for DELETE and an adjustment for UPDATE. Corrections therefore have to be new
        // inserted rows.
        migrationBuilder.Sql(@"CREATE TRIGGER ""trg_StockMovement_AppendOnly""
BEFORE UPDATE OR DELETE ON ""StockMovement""
FOR EACH ROW EXECUTE FUNCTION ""fn_StockMovement_AppendOnly""();", suppressTransaction: false);

        // --- Inventaire clos et ses lignes de comptage sont definitifs ---
        // (RG-M10-014 : seul un inventaire au brouillon se modifie ou se supprime).
        migrationBuilder.Sql(@"CREATE FUNCTION ""fn_StockTake_ClosedIsFinal""() RETURNS trigger
LANGUAGE plpgsql AS $guard$
BEGIN
    IF TG_OP = 'DELETE' THEN
        IF OLD.""Status"" <> 1 THEN
            RAISE EXCEPTION
                'StockTake %: seul un inventaire au brouillon se supprime (06 2.10)',
                OLD.""Id"" USING ERRCODE = 'FC010';
        END IF;
        RETURN OLD;
    END IF;

    IF OLD.""Status"" <> 1 THEN
        RAISE EXCEPTION
            'StockTake %: inventaire cloture, il ne se rouvre pas (RG-M10-014)',
            OLD.""Id"" USING ERRCODE = 'FC010';
    END IF;

    RETURN NEW;
END;
$guard$;", suppressTransaction: false);

        // Both branches test OLD.Status, so a draft can still be edited, deleted or moved to
        // another status in one update (1 to 2 passes). After that, every update or delete of that
        // row raises FC010.
        migrationBuilder.Sql(@"CREATE TRIGGER ""trg_StockTake_ClosedIsFinal""
BEFORE UPDATE OR DELETE ON ""StockTake""
FOR EACH ROW EXECUTE FUNCTION ""fn_StockTake_ClosedIsFinal""();", suppressTransaction: false);

        // Reads the parent status through OLD.StockTakeId for both UPDATE and DELETE. It blocks
        // the change only when that parent exists with a status other than 1. When no parent row
        // is found, parent_status stays null and the change is allowed.
        migrationBuilder.Sql(@"CREATE FUNCTION ""fn_StockTakeLine_ClosedIsFinal""() RETURNS trigger
LANGUAGE plpgsql AS $guard$
DECLARE
    parent_status integer;
BEGIN
    IF TG_OP = 'DELETE' THEN
        SELECT ""Status"" INTO parent_status
        FROM ""StockTake"" WHERE ""Id"" = OLD.""StockTakeId"";

        IF parent_status IS NOT NULL AND parent_status <> 1 THEN
            RAISE EXCEPTION
                'StockTakeLine %: inventaire cloture, ses lignes sont figees (RG-M10-014)',
                OLD.""Id"" USING ERRCODE = 'FC010';
        END IF;
        RETURN OLD;
    END IF;

    SELECT ""Status"" INTO parent_status
    FROM ""StockTake"" WHERE ""Id"" = OLD.""StockTakeId"";

    IF parent_status IS NOT NULL AND parent_status <> 1 THEN
        RAISE EXCEPTION
            'StockTakeLine %: inventaire cloture, ses lignes sont figees (RG-M10-014)',
            OLD.""Id"" USING ERRCODE = 'FC010';
    END IF;

    RETURN NEW;
END;
$guard$;", suppressTransaction: false);

        // As a row trigger, it makes a statement touching lines of a non-draft take fail as a
        // whole at the first such row, since the raised exception aborts the statement.
        migrationBuilder.Sql(@"CREATE TRIGGER ""trg_StockTakeLine_ClosedIsFinal""
BEFORE UPDATE OR DELETE ON ""StockTakeLine""
FOR EACH ROW EXECUTE FUNCTION ""fn_StockTakeLine_ClosedIsFinal""();", suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each trigger is dropped before its function because PostgreSQL refuses to drop a
        // function still used by a trigger unless CASCADE is given. IF EXISTS lets Down run even
        // when an object is already absent.
        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_StockTakeLine_ClosedIsFinal\" ON \"StockTakeLine\";",
            suppressTransaction: false);
        migrationBuilder.Sql(
            "DROP FUNCTION IF EXISTS \"fn_StockTakeLine_ClosedIsFinal\"();",
            suppressTransaction: false);

        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_StockTake_ClosedIsFinal\" ON \"StockTake\";",
            suppressTransaction: false);
        migrationBuilder.Sql(
            "DROP FUNCTION IF EXISTS \"fn_StockTake_ClosedIsFinal\"();",
            suppressTransaction: false);

        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_StockMovement_AppendOnly\" ON \"StockMovement\";",
            suppressTransaction: false);
        migrationBuilder.Sql(
            "DROP FUNCTION IF EXISTS \"fn_StockMovement_AppendOnly\"();",
            suppressTransaction: false);

        // Constraints and indexes come off after the triggers; none depends on another, so their
        // order among themselves does not matter.
        migrationBuilder.DropCheckConstraint(
            name: "CK_StockTakeLine_CountedNotNegative",
            table: "StockTakeLine");

        // Once this index is gone, several takes with Status 1 can coexist again.
        migrationBuilder.DropIndex(
            name: "IX_StockTake_SingleDraft",
            table: "StockTake");

        migrationBuilder.DropCheckConstraint(
            name: "CK_StockMovement_QuantitySign",
            table: "StockMovement");

        migrationBuilder.DropIndex(
            name: "IX_StockItem_Expiring",
            table: "StockItem");

        migrationBuilder.DropCheckConstraint(
            name: "CK_StockItem_QuantityNotNegative",
            table: "StockItem");

        migrationBuilder.DropCheckConstraint(
            name: "CK_StockItem_ThresholdNotNegative",
            table: "StockItem");

        migrationBuilder.DropCheckConstraint(
            name: "CK_StockItem_UnitCostNotNegative",
            table: "StockItem");
    }
}
