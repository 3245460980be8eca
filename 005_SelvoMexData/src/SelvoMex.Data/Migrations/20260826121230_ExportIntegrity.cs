/*
 * Makes ExportBatch rows append-only in PostgreSQL. Up adds a check on the period bounds, then a
 * trigger function that always raises, and then a row trigger that runs it. Down removes these in
 * reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(SelvoMexDbContext))]
[Migration("20260826121230_ExportIntegrity")]
public partial class ExportIntegrity : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        ArgumentNullException.ThrowIfNull(migrationBuilder);

        // Equal bounds pass, so only a period whose end comes before its start is rejected.
        migrationBuilder.AddCheckConstraint(
            name: "CK_ExportBatch_Period",
            table: "ExportBatch",
            sql: "\"PeriodEnd\" >= \"PeriodStart\"");

        // The function must exist before the trigger can reference it; OLD."Id" names the refused
        // row, and ERRCODE FC015 lets callers recognise this error.
        migrationBuilder.Sql("""
            CREATE FUNCTION "fn_ExportBatch_AppendOnly"() RETURNS trigger
            LANGUAGE plpgsql AS $guard$
            BEGIN
                RAISE EXCEPTION
                    'ExportBatch % : un export consigne ne se reecrit pas (RG-M15-033)',
                    OLD."Id" USING ERRCODE = 'FC015';
            END;
            $guard$;
            """, suppressTransaction: false);

        // Running BEFORE each row lets the exception abort any UPDATE or DELETE; INSERT is not
        // covered, so new rows still go through.
        migrationBuilder.Sql("""
            CREATE TRIGGER "trg_ExportBatch_AppendOnly"
            BEFORE UPDATE OR DELETE ON "ExportBatch"
            FOR EACH ROW EXECUTE FUNCTION "fn_ExportBatch_AppendOnly"();
            """, suppressTransaction: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        ArgumentNullException.ThrowIfNull(migrationBuilder);

        // The trigger is dropped first because it depends on the function.
        migrationBuilder.Sql(
            "DROP TRIGGER IF EXISTS \"trg_ExportBatch_AppendOnly\" ON \"ExportBatch\";",
            suppressTransaction: false);
        migrationBuilder.Sql(
            "DROP FUNCTION IF EXISTS \"fn_ExportBatch_AppendOnly\"();",
            suppressTransaction: false);

        migrationBuilder.DropCheckConstraint(
            name: "CK_ExportBatch_Period",
            table: "ExportBatch");
    }
}
