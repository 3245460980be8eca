using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional - generated migration

namespace SelvoMex.Data.Migrations
{
    /// <summary>
    /// Torna o índice de lançamento de procedimento da fatura único. Antes era
    /// simples, o que permitia a duas requisições simultâneas situarem a mesma
    /// ação em linhas diferentes de fatura. Agora o banco garante: uma ação
    /// só pode estar em uma linha de fatura.
    /// </summary>
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260818222630_BillingIntegrity")]
    public partial class BillingIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old plain index on this column is dropped so it doesn't sit beside the unique
            // one.
            migrationBuilder.DropIndex(
                name: "IX_InvoiceLine_PerformedActId",
                table: "InvoiceLine");

            // Uniqueness applies only where PerformedActId is set, so lines without an act can
            // still share a null. Creating this index fails if existing rows already place one act
            // on several lines.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_PerformedActId_Unique",
                table: "InvoiceLine",
                column: "PerformedActId",
                unique: true,
                filter: "\"PerformedActId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_InvoiceLine_PerformedActId_Unique",
                table: "InvoiceLine");

            // Restores a plain index, so the database accepts one act on several invoice lines
            // again.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_PerformedActId",
                table: "InvoiceLine",
                column: "PerformedActId");
        }
    }
}
