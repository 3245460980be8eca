using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <summary>
    /// Camada 2 da arquitetura de integridade de pagamento: constraints de
    /// schema que o modelo EF não consegue expressar (partial unique index,
    /// check constraint).
    /// </summary>
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260818193549_PaymentIntegrity")]
    public partial class PaymentIntegrity : Migration
    {
        /// <summary>
        /// Up fails if existing rows already hold two open schedules for one ReceivableId or a zero
        /// Amount, so that data must be cleaned first. The filter is raw PostgreSQL with quoted
        /// identifiers, so renaming IsClosed must also update it.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Invariante: no máximo UMA parcela aberta (IsClosed = false) por
            // `ReceivableId`. Detalhe do PostgreSQL: NULLs são distintos em
            // unique indexes, e é exatamente assim que a regra deve se
            // comportar — uma parcela avulsa (`ReceivableId` null) não colide
            // entre si nem com parcelas vinculadas a recebíveis.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentSchedule_ReceivableId_Active",
                table: "PaymentSchedule",
                column: "ReceivableId",
                unique: true,
                filter: "\"IsClosed\" = false");

            // Um payment NUNCA pode ter Amount = 0. Se esta check disparar num
            // banco já populado, CORRIGIR O DADO — NUNCA afrouxar a constraint.
            migrationBuilder.AddCheckConstraint(
                name: "CK_Payment_AmountNotZero",
                table: "Payment",
                sql: "\"Amount\" <> 0");
        }

        /// <summary>
        /// After rollback the database accepts duplicate open schedules and zero amounts again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These names must match those created in Up exactly.
            migrationBuilder.DropIndex(
                name: "IX_PaymentSchedule_ReceivableId_Active",
                table: "PaymentSchedule");

            migrationBuilder.DropCheckConstraint(
                name: "CK_Payment_AmountNotZero",
                table: "Payment");
        }
    }
}
