/*
 * Replaces the (Type, Number) index on PrintableDocument with a unique one that covers only rows
 * whose Number is set, and adds a non-unique (Type, SourceEntityId) index; Down reverses both
 * steps.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace SelvoMex.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(SelvoMexDbContext))]
[Migration("20260818121651_DocumentIndexes")]
public partial class DocumentIndexes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropped first so the same name can be reused below for the unique, filtered version.
        migrationBuilder.DropIndex(
            name: "IX_PrintableDocument_Type_Number",
            table: "PrintableDocument");

        // Two rows with the same Type and a null Number stay allowed, but two with Type 1 and
        // Number 5 are rejected; existing duplicates make this step fail.
        migrationBuilder.CreateIndex(
            name: "IX_PrintableDocument_Type_Number",
            table: "PrintableDocument",
            columns: new[] { "Type", "Number" },
            unique: true,
            filter: "\"Number\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_PrintableDocument_Type_SourceEntityId",
            table: "PrintableDocument",
            columns: new[] { "Type", "SourceEntityId" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_PrintableDocument_Type_Number",
            table: "PrintableDocument");

        migrationBuilder.DropIndex(
            name: "IX_PrintableDocument_Type_SourceEntityId",
            table: "PrintableDocument");

        // Recreated without uniqueness or a filter, so duplicate Type and Number pairs are
        // accepted again after rollback.
        migrationBuilder.CreateIndex(
            name: "IX_PrintableDocument_Type_Number",
            table: "PrintableDocument",
            columns: new[] { "Type", "Number" });
    }
}
