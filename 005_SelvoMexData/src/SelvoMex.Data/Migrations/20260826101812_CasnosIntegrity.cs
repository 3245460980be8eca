/*
 * Adds database-level integrity rules to the CasnosAssessment table. Two check constraints keep
 * amounts non-negative and require a payment date once anything is paid. A PostgreSQL row trigger
 * rejects deletes and any update that touches the computed fields. Down removes the trigger before
 * its function, then the constraints.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations;

/// <inheritdoc />
[DbContextAttribute(typeof(SelvoMexDbContext))]
[Migration("20260826101812_CasnosIntegrity")]
public partial class CasnosIntegrity : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Fails fast, before any operation is queued, when no builder is passed.
        ArgumentNullException.ThrowIfNull(migrationBuilder);
        migrationBuilder.AddCheckConstraint(
            name: "CK_CasnosAssessment_Amounts",
            table: "CasnosAssessment",
            sql: "\"RetainedBase\" >= 0 AND \"AmountDue\" >= 0 AND \"AmountPaid\" >= 0");

        // Allows an AmountPaid of zero with no PaymentDate, but any nonzero payment, such as 150,
        // needs a date set.
        migrationBuilder.AddCheckConstraint(
            name: "CK_CasnosAssessment_Payment",
            table: "CasnosAssessment",
            sql: "\"AmountPaid\" = 0 OR \"PaymentDate\" IS NOT NULL");
        // On DELETE the function always raises. On UPDATE it compares each computed column with
        // its old value and raises if any differ, so only other columns such as AmountPaid and
        // PaymentDate can change. Returning NEW lets an allowed update proceed.
        migrationBuilder.Sql("CREATE FUNCTION \"fn_CasnosAssessment_AppendOnly\"() RETURNS trigger\nLANGUAGE plpgsql AS $guard$\nBEGIN\n    IF (TG_OP = 'DELETE') THEN\n        RAISE EXCEPTION\n            'CasnosAssessment % : une cotisation appelee ne se supprime pas (RG-M15-021)',\n            OLD.\"Year\" USING ERRCODE = 'FC014';\n    END IF;\n\n    IF (NEW.\"Year\" <> OLD.\"Year\"\n        OR NEW.\"DeclaredIncome\" <> OLD.\"DeclaredIncome\"\n        OR NEW.\"RetainedBase\" <> OLD.\"RetainedBase\"\n        OR NEW.\"Rate\" <> OLD.\"Rate\"\n        OR NEW.\"AmountDue\" <> OLD.\"AmountDue\") THEN\n        RAISE EXCEPTION\n            'CasnosAssessment % : le calcul est fige, seul le paiement s''ecrit (RG-M15-021)',\n            OLD.\"Year\" USING ERRCODE = 'FC014';\n    END IF;\n\n    RETURN NEW;\nEND;\n$guard$;", suppressTransaction: false);
        // Fires before each row is updated or deleted, so a rejected change never reaches the
        // table.
        migrationBuilder.Sql("CREATE TRIGGER \"trg_CasnosAssessment_AppendOnly\"\nBEFORE UPDATE OR DELETE ON \"CasnosAssessment\"\nFOR EACH ROW EXECUTE FUNCTION \"fn_CasnosAssessment_AppendOnly\"();", suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        ArgumentNullException.ThrowIfNull(migrationBuilder);
        // The trigger depends on the function, so it is dropped first. IF EXISTS lets Down run
        // even when the objects are absent.
        migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_CasnosAssessment_AppendOnly\" ON \"CasnosAssessment\";", suppressTransaction: false);
        migrationBuilder.Sql("DROP FUNCTION IF EXISTS \"fn_CasnosAssessment_AppendOnly\"();", suppressTransaction: false);

        migrationBuilder.DropCheckConstraint(
            name: "CK_CasnosAssessment_Payment",
            table: "CasnosAssessment");

        migrationBuilder.DropCheckConstraint(
            name: "CK_CasnosAssessment_Amounts",
            table: "CasnosAssessment");
    }
}
