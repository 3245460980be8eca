/*
 * Migration that gives a ticket number to waiting-queue entries whose number is still zero,
 * numbering them per entry date after the highest number already used that day; rolling back sets
 * every entry's number back to zero.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260828154720_BackfillWaitingQueueTicketNumber")]
    public partial class BackfillWaitingQueueTicketNumber : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Example: a day whose highest ticket is 5, with two zero entries, gives them 6 and 7
            // in Rank, then ArrivalAt, then Id order; Id breaks ties so the order is repeatable. A
            // day with only zero entries starts at 1.
            ArgumentNullException.ThrowIfNull(migrationBuilder);
            // On numérote les tickets restés à 0 par ordre de traitement, en
            // repartant de la suite des numéros déjà posés ce jour-là. Les
            // entrées déjà numérotées ne sont pas touchées.
            migrationBuilder.Sql(
                """
                UPDATE "WaitingQueueEntry" AS cible
                SET "TicketNumber" = calcul."DejaAttribue" + calcul."Position"
                FROM (
                    SELECT
                        sans."Id",
                        ROW_NUMBER() OVER (
                            PARTITION BY sans."EntryDate"
                            ORDER BY sans."Rank", sans."ArrivalAt", sans."Id") AS "Position",
                        COALESCE((
                            SELECT MAX(jour."TicketNumber")
                            FROM "WaitingQueueEntry" AS jour
                            WHERE jour."EntryDate" = sans."EntryDate"), 0) AS "DejaAttribue"
                    FROM "WaitingQueueEntry" AS sans
                    WHERE sans."TicketNumber" = 0
                ) AS calcul
                WHERE cible."Id" = calcul."Id";
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            ArgumentNullException.ThrowIfNull(migrationBuilder);
            // This clears every entry, including those numbered before Up ran, not only the ones
            // Up filled.
            migrationBuilder.Sql(
                """
                UPDATE "WaitingQueueEntry" SET "TicketNumber" = 0;
                """);
        }
    }
}
