using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <summary>
    /// Numéro de ticket de la salle d'attente ; les entrées existantes restent à 0 jusqu'au
    /// rattrapage de la migration suivante (BackfillWaitingQueueTicketNumber).
    /// </summary>
    public partial class WaitingQueueTicketNumber : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "TicketNumber",
                table: "WaitingQueueEntry",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "TicketNumber",
                table: "WaitingQueueEntry");
        }
    }
}
