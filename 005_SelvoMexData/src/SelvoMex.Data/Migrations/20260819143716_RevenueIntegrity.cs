/*
 * Tightens revenue bookkeeping in PostgreSQL. Up first backfills missing practitioner and reversal
 * links on RevenueEntry rows. It then adds a partial index, check constraints on RevenueEntry and
 * CashClosure, and a row trigger that freezes accounting columns and restricts lock transitions.
 * The backfills must run before the trigger is created, because once it exists it rejects setting
 * ReversalOfRevenueEntryId and changing PractitionerId on locked rows. Down removes the trigger,
 * function, index and constraints but keeps the backfilled values.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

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
            // Fills PractitionerId only when the patient's consultations on the entry's date all
            // share one practitioner, so MIN just returns that practitioner. For example, two
            // consultations by practitioner 4 on the same day give 4, while practitioners 4 and 7
            // fail the HAVING clause and the entry stays null. Rows that already have a
            // practitioner, or have no patient, are left untouched.
            migrationBuilder.Sql("UPDATE \"RevenueEntry\" AS r\nSET \"PractitionerId\" = jour.\"PractitionerId\"\nFROM (\n        SELECT c.\"PatientId\",\n               c.\"Date\" AS \"ConsultationDate\",\n               MIN(c.\"PractitionerId\") AS \"PractitionerId\"\n        FROM \"Consultation\" AS c\n        GROUP BY c.\"PatientId\", c.\"Date\"\n        HAVING COUNT(DISTINCT c.\"PractitionerId\") = 1\n     ) AS jour\nWHERE r.\"PractitionerId\" IS NULL\n  AND r.\"PatientId\" IS NOT NULL\n  AND r.\"PatientId\" = jour.\"PatientId\"\n  AND r.\"EntryDate\" = jour.\"ConsultationDate\";", suppressTransaction: false);

            // Points each revenue entry booked against a reversal payment at the revenue entry of
            // the payment it reverses. It follows Payment.ReversalOfPaymentId to the source
            // payment, then to that payment's entry. Entries that are already linked are skipped.
            migrationBuilder.Sql("UPDATE \"RevenueEntry\" AS r\nSET \"ReversalOfRevenueEntryId\" = origine.\"Id\"\nFROM \"Payment\" AS contrepassation\nJOIN \"Payment\" AS source ON source.\"Id\" = contrepassation.\"ReversalOfPaymentId\"\nJOIN \"RevenueEntry\" AS origine ON origine.\"PaymentId\" = source.\"Id\"\nWHERE r.\"PaymentId\" = contrepassation.\"Id\"\n  AND r.\"ReversalOfRevenueEntryId\" IS NULL;", suppressTransaction: false);

            // Partial index on EntryDate that holds only unlocked rows, so queries for open lines
            // by day scan just those rows.
            migrationBuilder.CreateIndex(
                name: "IX_RevenueEntry_Open",
                table: "RevenueEntry",
                column: "EntryDate",
                filter: "\"IsLocked\" = false");

            // PostgreSQL checks existing rows when a check constraint is added, so any stored zero
            // amount makes the migration fail.
            migrationBuilder.AddCheckConstraint(
                name: "CK_RevenueEntry_AmountNotZero",
                table: "RevenueEntry",
                sql: "\"Amount\" <> 0");

            // A row attached to a closure must be locked, but a locked row may still have no
            // closure. The trigger's lock-without-closure transition produces exactly that state.
            migrationBuilder.AddCheckConstraint(
                name: "CK_RevenueEntry_ClosureImpliesLocked",
                table: "RevenueEntry",
                sql: "\"CashClosureId\" IS NULL OR \"IsLocked\" = true");

            migrationBuilder.AddCheckConstraint(
                name: "CK_CashClosure_LineCountNotNegative",
                table: "CashClosure",
                sql: "\"LineCount\" >= 0");

            // IsReversed and ReversedAtUtc must agree: either false with no timestamp, or true
            // with one.
            migrationBuilder.AddCheckConstraint(
                name: "CK_CashClosure_ReversalIsStamped",
                table: "CashClosure",
                sql: "(\"IsReversed\" = false AND \"ReversedAtUtc\" IS NULL) OR (\"IsReversed\" = true AND \"ReversedAtUtc\" IS NOT NULL)");

            // Fonction de garde et déclencheur append-only des lignes de produit
            // (RG-M07-002, RG-M07-010, RG-M07-011, RG-M07-015).
            migrationBuilder.Sql("CREATE FUNCTION \"fn_RevenueEntry_AppendOnly\"() RETURNS trigger\nLANGUAGE plpgsql AS $guard$\nBEGIN\n    IF TG_OP = 'DELETE' THEN\n        RAISE EXCEPTION\n            'RevenueEntry % : suppression interdite, la correction est une contre-passation (RG-M07-002)',\n            OLD.\"Id\" USING ERRCODE = 'FC007';\n    END IF;\n\n    IF  NEW.\"Amount\"                   IS DISTINCT FROM OLD.\"Amount\"\n     OR NEW.\"EntryDate\"                IS DISTINCT FROM OLD.\"EntryDate\"\n     OR NEW.\"Method\"                   IS DISTINCT FROM OLD.\"Method\"\n     OR NEW.\"PatientId\"                IS DISTINCT FROM OLD.\"PatientId\"\n     OR NEW.\"PaymentId\"                IS DISTINCT FROM OLD.\"PaymentId\"\n     OR NEW.\"ReversalOfRevenueEntryId\" IS DISTINCT FROM OLD.\"ReversalOfRevenueEntryId\"\n     OR NEW.\"CreatedAtUtc\"             IS DISTINCT FROM OLD.\"CreatedAtUtc\"\n     OR NEW.\"CreatedByUserId\"          IS DISTINCT FROM OLD.\"CreatedByUserId\"\n    THEN\n        RAISE EXCEPTION\n            'RevenueEntry % : colonnes comptables immuables (RG-M07-002)',\n            OLD.\"Id\" USING ERRCODE = 'FC007';\n    END IF;\n\n    IF OLD.\"IsLocked\" AND (\n           NEW.\"Label\"          IS DISTINCT FROM OLD.\"Label\"\n        OR NEW.\"PractitionerId\" IS DISTINCT FROM OLD.\"PractitionerId\"\n        OR NEW.\"VatRate\"        IS DISTINCT FROM OLD.\"VatRate\")\n    THEN\n        RAISE EXCEPTION\n            'RevenueEntry % : ligne verrouillee, lecture seule (RG-M07-011)',\n            OLD.\"Id\" USING ERRCODE = 'FC007';\n    END IF;\n\n    IF  NEW.\"IsLocked\"      IS DISTINCT FROM OLD.\"IsLocked\"\n     OR NEW.\"CashClosureId\" IS DISTINCT FROM OLD.\"CashClosureId\"\n    THEN\n        IF NOT (\n            -- Clôture de caisse (RG-M07-010) : ouverte et libre, puis verrouillée\n            -- et rattachée à la clôture qui la porte.\n               (OLD.\"IsLocked\" = false AND OLD.\"CashClosureId\" IS NULL\n            AND NEW.\"IsLocked\" = true  AND NEW.\"CashClosureId\" IS NOT NULL)\n            -- Invalidation Admin (RG-M07-015) : le chemin inverse, et lui seul —\n            -- il exige un rattachement côté ancien état, ce qui interdit de\n            -- déverrouiller une ligne que le verrou mensuel de M15 aurait figée.\n         OR    (OLD.\"IsLocked\" = true  AND OLD.\"CashClosureId\" IS NOT NULL\n            AND NEW.\"IsLocked\" = false AND NEW.\"CashClosureId\" IS NULL)\n            -- Verrou mensuel de M15 (ENT-54) : une ligne d'un jour que personne\n            -- n'a clôturé se verrouille sans clôture de caisse, définitivement.\n         OR    (OLD.\"IsLocked\" = false AND OLD.\"CashClosureId\" IS NULL\n            AND NEW.\"IsLocked\" = true  AND NEW.\"CashClosureId\" IS NULL)\n        ) THEN\n            RAISE EXCEPTION\n                'RevenueEntry % : transition de verrou interdite (RG-M07-010/015)',\n                OLD.\"Id\" USING ERRCODE = 'FC007';\n        END IF;\n    END IF;\n\n    RETURN NEW;\nEND;\n$guard$;");

            // Runs the guard before each updated or deleted row; inserts are not checked. A delete
            // always raises. An update raises if any accounting column changes, if Label,
            // PractitionerId or VatRate changes on a row that was already locked, or if IsLocked
            // or CashClosureId changes outside the three allowed transitions. Otherwise, returning
            // NEW lets the row through. Errors carry SQLSTATE FC007. For example, setting IsLocked
            // to false on a row locked with a null CashClosureId matches no transition and is
            // rejected.
            migrationBuilder.Sql("CREATE TRIGGER \"trg_RevenueEntry_AppendOnly\"\nBEFORE UPDATE OR DELETE ON \"RevenueEntry\"\nFOR EACH ROW EXECUTE FUNCTION \"fn_RevenueEntry_AppendOnly\"();");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The trigger is dropped before its function because PostgreSQL refuses to drop a
            // function that a trigger still uses.
            migrationBuilder.Sql("DROP TRIGGER IF EXISTS \"trg_RevenueEntry_AppendOnly\" ON \"RevenueEntry\";");
            migrationBuilder.Sql("DROP FUNCTION IF EXISTS \"fn_RevenueEntry_AppendOnly\"();");

            migrationBuilder.DropIndex(
                name: "IX_RevenueEntry_Open",
                table: "RevenueEntry");

            migrationBuilder.DropCheckConstraint(
                name: "CK_RevenueEntry_AmountNotZero",
                table: "RevenueEntry");

            migrationBuilder.DropCheckConstraint(
                name: "CK_RevenueEntry_ClosureImpliesLocked",
                table: "RevenueEntry");

            migrationBuilder.DropCheckConstraint(
                name: "CK_CashClosure_LineCountNotNegative",
                table: "CashClosure");

            migrationBuilder.DropCheckConstraint(
                name: "CK_CashClosure_ReversalIsStamped",
                table: "CashClosure");
        }
    }
}
