/*
 * Migrates the PostgreSQL database provided by the TestDatabase class fixture. It checks that the
 * EF model has no pending changes and that each entity type's CLR name exists as a table in the
 * public schema. It then runs the demo-data seeder twice and checks that the second run adds no
 * patients or dental acts. Finally it checks that exactly one active admin exists with a hashed,
 * verifiable password and that admin permissions exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using SelvoMex.Data;
using SelvoMex.Data.Seeding;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Security;

namespace SelvoMex.Tests.Data;

public sealed class SchemaAndSeedTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Migrations_make_the_schema_and_the_seeder_is_idempotent()
    {
        await using var db = new SelvoMexDbContext(
            new DbContextOptionsBuilder<SelvoMexDbContext>().UseNpgsql(database.ConnectionString).Options);
        await db.Database.MigrateAsync();
        Assert.False(db.Database.HasPendingModelChanges());

        // EF Core maps a scalar SqlQueryRaw result from a column named Value, hence the alias.
        var tables = await db.Database.SqlQueryRaw<string>(
            "SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'public'").ToListAsync();
        foreach (var entityType in db.Model.GetEntityTypes())
        {
            // This relies on each table being named exactly like its entity's CLR type.
            Assert.Contains(entityType.ClrType.Name, tables);
        }

        var clock = new SystemClock();
        // The same hasher instance is reused for Verify below, so the check runs with the settings
        // the seeder hashed with.
        var hasher = new PasswordHasher(1_000);
        await new DbSeeder(db, clock, hasher, NullLogger<DbSeeder>.Instance, null, includeDemoData: true).SeedAsync();
        int patients = await db.Patients.CountAsync(), acts = await db.DentalActs.CountAsync();
        // Clearing the tracker makes the second seeder see only what is stored, not entities still
        // tracked from the first run.
        db.ChangeTracker.Clear();
        await new DbSeeder(db, clock, hasher, NullLogger<DbSeeder>.Instance, null, includeDemoData: true).SeedAsync();

        Assert.True(patients > 0 && acts > 0);
        Assert.Equal(patients, await db.Patients.CountAsync());
        Assert.Equal(acts, await db.DentalActs.CountAsync());
        // Assert.Single fails if a repeated seed created a second admin row.
        var admin = Assert.Single(await db.Users.Where(u => u.Username == "admin").ToListAsync());
        Assert.True(admin.IsActive);
        Assert.Equal(UserRole.Admin, admin.Role);
        Assert.NotEqual("admin1234", admin.PasswordHash);
        Assert.True(hasher.Verify("admin1234", admin.PasswordHash));
        Assert.True(await db.Permissions.AnyAsync(p => p.Role == UserRole.Admin));
    }
}
