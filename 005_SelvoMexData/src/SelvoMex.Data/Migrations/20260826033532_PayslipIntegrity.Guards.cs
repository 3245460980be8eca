/*
 * Adds database guards to the Payslip table: two check constraints limit Month to 1–12 and keep
 * every amount column non-negative, and a trigger blocks updates and deletes of rows whose Status
 * is 2. Up creates the constraints, then the function, then the trigger that calls it; Down
 * removes them in reverse order.
 */
using System;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814
#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260826033532_PayslipIntegrity")]
    public partial class PayslipIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            ArgumentNullException.ThrowIfNull(migrationBuilder);

            // Example: a Month of 0 or 13 makes the insert or update fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Payslip_Month",
                table: "Payslip",
                sql: "\"Month\" BETWEEN 1 AND 12");

            // A single negative amount rejects the whole row.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Payslip_Amounts",
                table: "Payslip",
                sql: "\"GrossSalary\" >= 0 AND \"CnasBase\" >= 0 AND \"CnasEmployee\" >= 0\nAND \"CnasEmployer\" >= 0 AND \"IrgBase\" >= 0 AND \"IrgWithheld\" >= 0\nAND \"NetPay\" >= 0");

            // Immuabilité du bulletin validé.
            migrationBuilder.Sql(@"CREATE FUNCTION ""fn_Payslip_AppendOnly""() RETURNS trigger
LANGUAGE plpgsql AS $guard$
BEGIN
    -- Un brouillon reste libre : il n'engage personne tant qu'il n'est pas validé.
    IF (OLD.""Status"" <> 2) THEN
        RETURN COALESCE(NEW, OLD);
    END IF;

    RAISE EXCEPTION
        'Payslip employe %, %/% : un bulletin valide ne se reecrit pas (RG-M15-025)',
        OLD.""EmployeeId"", OLD.""Month"", OLD.""Year"" USING ERRCODE = 'FC013';
END;
$guard$;");

            // Running BEFORE lets the function's exception abort the statement; other rows pass
            // because COALESCE returns NEW on update and OLD on delete. Inserts are not covered,
            // so new rows with any status are accepted.
            migrationBuilder.Sql(@"CREATE TRIGGER ""trg_Payslip_AppendOnly""
BEFORE UPDATE OR DELETE ON ""Payslip""
FOR EACH ROW EXECUTE FUNCTION ""fn_Payslip_AppendOnly""();");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ArgumentNullException.ThrowIfNull(migrationBuilder);

            // The trigger is dropped before the function it depends on; IF EXISTS lets Down
            // succeed even if either object is already gone.
            migrationBuilder.Sql(@"DROP TRIGGER IF EXISTS ""trg_Payslip_AppendOnly"" ON ""Payslip"";");
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""fn_Payslip_AppendOnly""();");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Payslip_Amounts",
                table: "Payslip");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Payslip_Month",
                table: "Payslip");
        }
    }
}
