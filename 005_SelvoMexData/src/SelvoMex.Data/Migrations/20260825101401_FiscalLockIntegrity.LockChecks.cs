/*
 * Applies two check constraints to the fiscal lock tables on Up and removes them in reverse order
 * on Down.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SelvoMex.Data.Migrations;

[DbContext(typeof(SelvoMexDbContext))]
[Migration("20260825101401_FiscalLockIntegrity")]
public partial class FiscalLockIntegrity : Migration
{
    protected override void Up(MigrationBuilder m)
    {
        // Unrevoked locks pass; once revoked_at is set, revoked_by and revocation_reason must both
        // be present.
        m.AddCheckConstraint(
            "CK_fiscal_locks_revocation_complete",
            "fiscal_locks",
            "\"revoked_at\" IS NULL OR (\"revoked_by\" IS NOT NULL AND \"revocation_reason\" IS NOT NULL)");

        // A refusal must name at least one blocker, a period code or a lock id.
        m.AddCheckConstraint(
            "CK_fiscal_lock_refusals_block",
            "fiscal_lock_refusals",
            "\"blocking_period_code\" IS NOT NULL OR \"blocking_lock_id\" IS NOT NULL");
    }

    protected override void Down(MigrationBuilder m)
    {
        m.DropCheckConstraint("CK_fiscal_lock_refusals_block", "fiscal_lock_refusals");
        m.DropCheckConstraint("CK_fiscal_locks_revocation_complete", "fiscal_locks");
    }
}
