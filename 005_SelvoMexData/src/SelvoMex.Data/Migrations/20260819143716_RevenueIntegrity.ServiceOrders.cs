/*
 * Up extends four tables (ServiceOrderItems, ServiceOrders, FinancialTransactions,
 * RecognitionSchedules) with new columns, adds plain and partial unique indexes, registers a
 * PostgreSQL enum type and adds a balance CHECK constraint through raw SQL. Every new NOT NULL
 * column carries a default so existing rows are backfilled when the column is added, while
 * nullable ones stay NULL on old rows. Down undoes the same steps in reverse: constraint first,
 * then indexes, then columns, then the enum annotation. Indexes must go before the columns they
 * reference, because Postgres drops an index along with its column and a later DropIndex would
 * then fail.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260819143716_RevenueIntegrity")]
    public partial class RevenueIntegrity : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1) Escrow: só serviço que entra na rotatividade do profissional gera conta a pagar.
            migrationBuilder.AddColumn<bool>(
                name: "GeneratesProviderPayable",
                table: "ServiceOrderItems",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            // 2) Métricas de pacote consumido (NULL em procedimento avulso).
            migrationBuilder.AddColumn<bool>(
                name: "IsPackageConsumption",
                table: "ServiceOrderItems",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable with no default, so rows that already exist get NULL; plain numeric has no
            // fixed precision or scale, so values keep whatever digits are written.
            migrationBuilder.AddColumn<decimal>(
                name: "PackageConsumedValue",
                table: "ServiceOrderItems",
                type: "numeric",
                nullable: true);

            // Stored as text rather than uuid and carries no foreign key, so the database does not
            // check that the referenced item exists.
            migrationBuilder.AddColumn<string>(
                name: "PackageOperationalItemId",
                table: "ServiceOrderItems",
                type: "text",
                nullable: true);

            // Nullable like the other package metrics, so only rows written after this migration
            // can carry a value.
            migrationBuilder.AddColumn<decimal>(
                name: "PackageRemainingValueAfter",
                table: "ServiceOrderItems",
                type: "numeric",
                nullable: true);

            // 3) IR retido do paciente.
            migrationBuilder.AddColumn<decimal>(
                name: "PatientIrrfAmount",
                table: "ServiceOrders",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Non-nullable with default 0, so every existing order reads 0 here rather than NULL
            // once the column is added.
            migrationBuilder.AddColumn<decimal>(
                name: "PatientIrrfRate",
                table: "ServiceOrders",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Despite its name this is a numeric column, not a boolean; it defaults to 0 for
            // existing orders just like the amount and rate.
            migrationBuilder.AddColumn<decimal>(
                name: "PatientIrrfRetained",
                table: "ServiceOrders",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // 4) Regime de caixa: FK nullable (histórico antigo) + índice do fato.
            migrationBuilder.AddColumn<Guid>(
                name: "RecognitionScheduleId",
                table: "FinancialTransactions",
                type: "uuid",
                nullable: true);

            // Composite B-tree index: a query fixing CompanyId and Type can range-scan
            // PaymentDate, and its leftmost prefix also serves filters on CompanyId alone or
            // CompanyId plus Type.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_CompanyId_Type_PaymentDate",
                table: "FinancialTransactions",
                columns: new[] { "CompanyId", "Type", "PaymentDate" });

            // Must run after the AddColumn above that creates RecognitionScheduleId; Postgres
            // B-tree indexes also store NULL keys, so older rows with a NULL schedule id are
            // indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_FinancialTransactions_CompanyId_Type_RecognitionScheduleId",
                table: "FinancialTransactions",
                columns: new[] { "CompanyId", "Type", "RecognitionScheduleId" });

            // 5) Cronograma: janela + cache de caixa + invariante dos saldos.
            migrationBuilder.AddColumn<DateTime>(
                name: "AccrualEndDate",
                table: "RecognitionSchedules",
                type: "date",
                nullable: true);

            // The CLR type is DateTime but the column is a Postgres date, so any time-of-day part
            // is not kept; both window dates are NULL on existing schedules.
            migrationBuilder.AddColumn<DateTime>(
                name: "AccrualStartDate",
                table: "RecognitionSchedules",
                type: "date",
                nullable: true);

            // Defaults to 0 so existing schedules satisfy NOT NULL without a separate backfill
            // step.
            migrationBuilder.AddColumn<decimal>(
                name: "CashAmountPaid",
                table: "RecognitionSchedules",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Same 0 default as CashAmountPaid, so existing rows start with both cash fields at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "CashTotalCommission",
                table: "RecognitionSchedules",
                type: "numeric",
                nullable: false,
                defaultValue: 0m);

            // Free-form nullable text, so the database places no limit on which values may be
            // stored.
            migrationBuilder.AddColumn<string>(
                name: "ExtensionPolicyVersion",
                table: "RecognitionSchedules",
                type: "text",
                nullable: true);

            // Nullable text like ExtensionPolicyVersion; existing schedules keep NULL.
            migrationBuilder.AddColumn<string>(
                name: "MonetaryContextVersion",
                table: "RecognitionSchedules",
                type: "text",
                nullable: true);

            // The Npgsql provider turns this annotation into a Postgres enum type with these four
            // labels; Postgres orders enum values by their declared order, so the label order here
            // decides how they compare.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:Enum:recognition_projection_state", "valid,cap_exceeded,not_comparable,provenance_missing");

            // Índices únicos parciais — Postgres-only (padrões do repo).
            migrationBuilder.CreateIndex(
                name: "IX_ServiceOrderItems_OriginalExecutedServiceOrderItemId",
                table: "ServiceOrderItems",
                column: "OriginalExecutedServiceOrderItemId",
                unique: true,
                filter: "\"OriginalExecutedServiceOrderItemId\" IS NOT NULL AND \"IsRectification\" = TRUE");

            // Consumo de pacote é 1:1 com o executed original (evita prestação em dobro).
            migrationBuilder.CreateIndex(
                name: "ux_service_order_items_package_metrics",
                table: "ServiceOrderItems",
                column: "OriginalExecutedServiceOrderItemId",
                unique: true,
                filter: "\"IsPackageConsumption\" = TRUE AND \"OriginalExecutedServiceOrderItemId\" IS NOT NULL");

            // Exatamente uma parcela de imposto retido por ordem (retries idempotentes).
            migrationBuilder.CreateIndex(
                name: "ux_ledger_tax_installment_per_order",
                table: "FinancialTransactions",
                column: "ServiceOrderId",
                unique: true,
                filter: "\"Type\" = 'Revenue' AND \"OriginType\" = 'tax_installment' AND \"ServiceOrderId\" IS NOT NULL");

            // No máximo um schedule ativo por origem executed.
            migrationBuilder.CreateIndex(
                name: "ux_recognition_schedule_active_per_origin",
                table: "RecognitionSchedules",
                column: "OriginalExecutedServiceOrderItemId",
                unique: true,
                filter: "\"Status\" = 'active' AND \"OriginalExecutedServiceOrderItemId\" IS NOT NULL");

            // No máximo um schedule por (ordem executed, rectification).
            migrationBuilder.CreateIndex(
                name: "ux_recognition_schedule_source_pair",
                table: "RecognitionSchedules",
                columns: new[] { "CompanyId", "OriginalExecutedServiceOrderItemId", "RectificationServiceOrderItemId" },
                unique: true,
                filter: "\"OriginalExecutedServiceOrderItemId\" IS NOT NULL AND \"RectificationServiceOrderItemId\" IS NOT NULL");

            // Invariante do cronograma: executed nunca ultrapassa o cap;
            // NOT VALID valida só novos writes.
            migrationBuilder.Sql(@"
ALTER TABLE ""RecognitionSchedules""
ADD CONSTRAINT ""CK_RecognitionSchedules_Balance""
CHECK ((""ExecutedRevenue"" + ""ExecutedTax"" + ""ExecutedCommission"" + ""ExecutedNetRevenue"")
     <= (""CappedRevenue"" + ""CappedTax"" + ""CappedCommission"" + ""CappedNetRevenue"")) NOT VALID;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The CHECK rejects new writes where the executed sum exceeds the capped sum, e.g.
            // executed 100+10+5+85=200 against capped 180 fails, while 180 passes. Because it was
            // added with raw SQL it is dropped the same way, and IF EXISTS lets Down succeed even
            // if the constraint is absent.
            migrationBuilder.Sql(@"ALTER TABLE ""RecognitionSchedules"" DROP CONSTRAINT IF EXISTS ""CK_RecognitionSchedules_Balance"";");

            // Index drops come before the column drops below; dropping RecognitionScheduleId first
            // would remove the second FinancialTransactions index implicitly and make its
            // DropIndex fail.
            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_CompanyId_Type_PaymentDate",
                table: "FinancialTransactions");

            migrationBuilder.DropIndex(
                name: "IX_FinancialTransactions_CompanyId_Type_RecognitionScheduleId",
                table: "FinancialTransactions");

            // This partial index covers OriginalExecutedServiceOrderItemId, a column this
            // migration does not add, so the column itself stays after rollback.
            migrationBuilder.DropIndex(
                name: "IX_ServiceOrderItems_OriginalExecutedServiceOrderItemId",
                table: "ServiceOrderItems");

            // Its filter references IsPackageConsumption, which is dropped further down, so the
            // index has to go first.
            migrationBuilder.DropIndex(
                name: "ux_service_order_items_package_metrics",
                table: "ServiceOrderItems");

            // Only the index is removed here; ServiceOrderId on FinancialTransactions is untouched
            // by Down.
            migrationBuilder.DropIndex(
                name: "ux_ledger_tax_installment_per_order",
                table: "FinancialTransactions");

            // Removes the one-active-schedule-per-origin rule; the Status and origin columns it
            // filtered on remain.
            migrationBuilder.DropIndex(
                name: "ux_recognition_schedule_active_per_origin",
                table: "RecognitionSchedules");

            // Removes the uniqueness on the company, original and rectification id triple; none of
            // those three columns is dropped.
            migrationBuilder.DropIndex(
                name: "ux_recognition_schedule_source_pair",
                table: "RecognitionSchedules");

            // Dropping a column discards its data, so values written after Up are lost on rollback
            // and are not restored by re-running Up, which only reapplies the defaults.
            migrationBuilder.DropColumn(
                name: "GeneratesProviderPayable",
                table: "ServiceOrderItems");

            // Safe to drop now that ux_service_order_items_package_metrics, whose filter used it,
            // is gone.
            migrationBuilder.DropColumn(
                name: "IsPackageConsumption",
                table: "ServiceOrderItems");

            // Removes the nullable package metric columns together with any values written since
            // Up.
            migrationBuilder.DropColumn(
                name: "PackageConsumedValue",
                table: "ServiceOrderItems");

            // Text column with no foreign key, so no constraint has to be removed before the
            // column goes.
            migrationBuilder.DropColumn(
                name: "PackageOperationalItemId",
                table: "ServiceOrderItems");

            // Last of the five ServiceOrderItems columns added in Up.
            migrationBuilder.DropColumn(
                name: "PackageRemainingValueAfter",
                table: "ServiceOrderItems");

            // The three patient withholding columns on ServiceOrders are removed together, with
            // all their values.
            migrationBuilder.DropColumn(
                name: "PatientIrrfAmount",
                table: "ServiceOrders");

            // Rates written since Up are lost; rows had no prior column to fall back to.
            migrationBuilder.DropColumn(
                name: "PatientIrrfRate",
                table: "ServiceOrders");

            // Removes the numeric retained value added alongside amount and rate.
            migrationBuilder.DropColumn(
                name: "PatientIrrfRetained",
                table: "ServiceOrders");

            // Its composite index was already dropped at the start of Down, so this drop meets no
            // dependent index.
            migrationBuilder.DropColumn(
                name: "RecognitionScheduleId",
                table: "FinancialTransactions");

            // Both accrual window dates are removed, and with them any schedule windows written
            // since Up.
            migrationBuilder.DropColumn(
                name: "AccrualEndDate",
                table: "RecognitionSchedules");

            // Start date of the window, removed together with the end date above.
            migrationBuilder.DropColumn(
                name: "AccrualStartDate",
                table: "RecognitionSchedules");

            // Cash totals written since Up are discarded along with the column.
            migrationBuilder.DropColumn(
                name: "CashAmountPaid",
                table: "RecognitionSchedules");

            // Last cash column on RecognitionSchedules.
            migrationBuilder.DropColumn(
                name: "CashTotalCommission",
                table: "RecognitionSchedules");

            // Removes the stored version text; nothing else in this migration depends on it.
            migrationBuilder.DropColumn(
                name: "ExtensionPolicyVersion",
                table: "RecognitionSchedules");

            // Final column drop before the enum annotation is removed.
            migrationBuilder.DropColumn(
                name: "MonetaryContextVersion",
                table: "RecognitionSchedules");

            // An OldAnnotation with no new value tells the provider to drop the enum type that Up
            // created, completing the reverse of Up.
            migrationBuilder.AlterDatabase()
                .OldAnnotation("Npgsql:Enum:recognition_projection_state", "valid,cap_exceeded,not_comparable,provenance_missing");
        }
    }
}
