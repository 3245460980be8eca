using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace SelvoMex.Data.Migrations
{
    /// <summary>
    /// One-shot backfill that gives every still-zero, still-'waiting'
    /// WaitingQueue row a real ticket number in the owning practice's run,
    /// in existing <c>LogTime</c> order. Rows without an owning practice
    /// mapping are left at 0.
    ///
    /// A small set of known rows first receives the fixed ticket numbers
    /// 32/33/34. If a known row no longer exists, its UPDATE matches zero
    /// rows and is a safe no-op; once a row has a non-zero ticket, the
    /// updates below never touch it again.
    /// </summary>
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260828154720_BackfillWaitingQueueTicketNumber")]
    public partial class BackfillWaitingQueueTicketNumber : Migration
    {
        // Known rows, mapped straight through to ticket numbers 32/33/34.
        // Matched by (patient, clinic, waiting date, owner) rather than by
        // is_id.
        private const string KnownApprovedRows = """
            (62,    49, DATE '2026-08-12', 32, 1), -- patient 62, clinic 49 (Northside Clinic): local is_id 37770, captured 2026-08-28
            (11766, 49, DATE '2026-08-12', 33, 1), -- patient 11766, clinic 49 (Northside Clinic): local is_id 37774
            (11767, 49, DATE '2026-08-12', 34, 1)  -- patient 11767, clinic 49 (Northside Clinic): local is_id 37775
            """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Step (a) has to run before step (b). Otherwise (b) would number the known rows as
            // ordinary zeros, and its floor would not yet see 32/33/34.
            migrationBuilder.Sql($"""
                DO $$
                BEGIN
                    -- (a) the 3 known rows, into ticket numbers 32/33/34.
                    -- A known row that no longer exists matches zero rows
                    -- below and is a safe no-op; the WHERE TicketNumber = '0'
                    -- guard also makes each row strictly idempotent on its own.
                    WITH known(patient_id, group_id, waiting_date, is_id, president_user_id) AS (
                        VALUES
                        {KnownApprovedRows}
                    )
                    UPDATE users_waitings w
                    SET "TicketNumber" = k.is_id::text
                    FROM known k
                    WHERE w.patient_id = k.patient_id
                      AND w.group_id = k.group_id
                      AND w.waiting_date = k.waiting_date
                      AND w.president_user_id = k.president_user_id
                      AND w.is_status = 1
                      AND w."TicketNumber" = '0';

                    -- (b) every OTHER still-zero, still-waiting row continues
                    -- after its own practice's max (floored at 32, i.e. after
                    -- the known rows; Northside Clinic already sits at 35+).
                    -- Owning practice = xalude_practice_mappings.president_user_id
                    -- (no-owning-mapping 0s are deliberately left unfinished).
                    -- Ordered by LogTime.
                    WITH floors AS (
                        SELECT m.president_user_id,
                               GREATEST(32,
                                   COALESCE(MAX(CASE WHEN w."TicketNumber" ~ '^-?\d+$'
                                                     THEN w."TicketNumber"::integer END), 0))
                                   AS floor_ticket
                        FROM users_waitings w
                        JOIN xalude_practice_mappings m ON m.president_user_id = w.president_user_id
                        WHERE w.is_status = 1
                        GROUP BY m.president_user_id
                    ),
                    backfill AS (
                        SELECT w.is_id, f.floor_ticket
                               + row_number() OVER (
                                     PARTITION BY w.president_user_id
                                     ORDER BY w.log_time, w.is_id) AS new_ticket
                        FROM users_waitings w
                        JOIN floors f ON f.president_user_id = w.president_user_id
                        WHERE w."TicketNumber" = '0'
                          AND w.is_status = 1
                    )
                    UPDATE users_waitings w
                    SET "TicketNumber" = b.new_ticket::text
                    FROM backfill b
                    WHERE w.is_id = b.is_id;
                END$$;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Intentionally not reversible. Restoring TicketNumber = 0 for
            // these rows would only recreate the state this migration ends.
        }
    }
}
