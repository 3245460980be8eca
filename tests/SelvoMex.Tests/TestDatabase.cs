using Npgsql;

namespace SelvoMex.Tests;

/// <summary>
/// A fresh PostgreSQL database for one test class, dropped afterwards. The server is the one
/// <c>.ci/run</c> starts; <c>SELVOMEX_TEST_PG</c> overrides where it is.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private static readonly string Server =
        Environment.GetEnvironmentVariable("SELVOMEX_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    public TestDatabase()
    {
        // Twelve GUID hex characters keep test classes that run concurrently on separate
        // databases.
        Name = "selvomex_test_" + Guid.NewGuid().ToString("N")[..12];
        Execute($"CREATE DATABASE \"{Name}\"");
        ConnectionString = Server + ";Database=" + Name;
    }

    public string Name { get; }

    public string ConnectionString { get; }

    public void Dispose()
    {
        // Pooled connections would keep the database open; FORCE also ends any remaining sessions.
        NpgsqlConnection.ClearAllPools();
        Execute($"DROP DATABASE IF EXISTS \"{Name}\" WITH (FORCE)");
    }

    private static void Execute(string sql)
    {
        // Creating and dropping go through the maintenance database, since PostgreSQL cannot drop
        // the database a session is connected to.
        using var connection = new NpgsqlConnection(Server + ";Database=postgres");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }
}
