/*
 * Adds PostgreSQL integrity rules: range checks on asset duration and lock month, and a trigger
 * that makes FiscalPeriodLock rows append-only, which Down removes in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable
namespace SelvoMex.Data.Migrations
{
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260825101401_FiscalLockIntegrity")]
    public partial class FiscalLockIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The range is inclusive, so 1 and 50 pass while 0 or 51 is rejected, and applying
            // fails if existing rows fall outside it.
            migrationBuilder.AddCheckConstraint(
                name: "CK_FixedAsset_DurationYears",
                table: "FixedAsset",
                sql: "\"DurationYears\" BETWEEN 1 AND 50");

            migrationBuilder.AddCheckConstraint(
                name: "CK_FiscalPeriodLock_Month",
                table: "FiscalPeriodLock",
                sql: "\"Month\" BETWEEN 1 AND 12");

            // The function never returns a row, so every call aborts the statement with SQLSTATE
            // FC011, quoting the old row's year and month.
            migrationBuilder.Sql(@"CREATE FUNCTION ""fn_FiscalPeriodLock_AppendOnly""() RETURNS trigger
LANGUAGE plpgsql AS $guard$
BEGIN
    RAISE EXCEPTION
        'FiscalPeriodLock %/%: un mois clos ne se rouvre ni ne se deplace (RG-M15-006)',
        OLD.""Year"", OLD.""Month"" USING ERRCODE = 'FC011';
END;
$guard$;");

            // Only UPDATE and DELETE fire it, so new locks can still be inserted but never changed
            // or removed.
            migrationBuilder.Sql(@"CREATE TRIGGER ""trg_FiscalPeriodLock_AppendOnly""
BEFORE UPDATE OR DELETE ON ""FiscalPeriodLock""
FOR EACH ROW EXECUTE FUNCTION ""fn_FiscalPeriodLock_AppendOnly""();");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The trigger is dropped first because it depends on the function below.
            migrationBuilder.Sql(
                @"DROP TRIGGER IF EXISTS ""trg_FiscalPeriodLock_AppendOnly"" ON ""FiscalPeriodLock"";");

            migrationBuilder.Sql(
                @"DROP FUNCTION IF EXISTS ""fn_FiscalPeriodLock_AppendOnly""();");

            migrationBuilder.DropCheckConstraint(
                name: "CK_FiscalPeriodLock_Month",
                table: "FiscalPeriodLock");

            migrationBuilder.DropCheckConstraint(
                name: "CK_FixedAsset_DurationYears",
                table: "FixedAsset");
        }
    }
}
