/*
 * Enables the PostgreSQL unaccent extension on the database when the migration is applied and
 * removes it when the migration is reverted, letting the Npgsql provider generate the extension
 * statements from a database annotation.
 */
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260817174801_UnaccentSearch")]
    /// <inheritdoc />
    public partial class UnaccentSearch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Adding the annotation makes the Npgsql provider create the extension if it does not
            // already exist.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:unaccent", ",,");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Listing the annotation only as the old value tells the provider that the extension
            // is going away, so it drops the extension.
            migrationBuilder.AlterDatabase()
                .OldAnnotation("Npgsql:PostgresExtension:unaccent", ",,");
        }
    }
}
