using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>
/// The server as <c>Program</c> builds it, over a fresh database and its own storage folders,
/// in its trial; <see cref="Clock"/> is the clock the server reads, so a test can move it.
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<SelvoMex.Server.Program>
{
    private readonly TestDatabase _database = new();
    private readonly string _storage = Directory.CreateTempSubdirectory("selvomex-test-").FullName;

    public TestClock Clock { get; } = new();

    public string Storage => _storage;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The server's own appsettings.json, beside Program.cs.
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder holding the server. If no ancestor has it,
        // root becomes null and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(root, "001_SelvoMexServer")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        builder.UseContentRoot(Path.Combine(root, "001_SelvoMexServer", "src", "SelvoMex.Server"));
        builder.UseSetting("ConnectionStrings:SelvoMex", _database.ConnectionString);
        builder.UseSetting("Trial:AnchorDirectory", Path.Combine(_storage, "anchor"));
        // A low iteration count keeps each sign-in's password hashing cheap.
        builder.UseSetting("Security:Pbkdf2Iterations", "1000");
        // The server gets this very instance, so Advance in a test moves the server's time too.
        builder.ConfigureTestServices(services => services.Replace(ServiceDescriptor.Singleton<IClock>(Clock)));
    }

    /// <summary>A client signed in as <paramref name="username"/> from a practitioner's workstation.</summary>
    public async Task<HttpClient> SignInAsync(string username = "admin", string password = "admin1234")
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login",
            new LoginRequest(username, password, Guid.NewGuid(), WorkstationRole.Doctor));
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResultDto>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.Token);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The server is torn down before its database and storage folder are removed.
        base.Dispose(disposing);
        if (disposing)
        {
            _database.Dispose();
            if (Directory.Exists(_storage))
            {
                Directory.Delete(_storage, recursive: true);
            }
        }
    }
}

/// <summary>The server's clock, set by the tests; it starts at the real time.</summary>
public sealed class TestClock : IClock
{
    private TimeSpan _offset;

    /// <summary>
    /// One offset moves UTC and local time alike; Today comes from local time, so crossing midnight
    /// changes the date.
    /// </summary>
    public DateTime UtcNow => DateTime.UtcNow + _offset;

    public DateTime LocalNow => DateTime.Now + _offset;

    public DateOnly Today => DateOnly.FromDateTime(LocalNow);

    public void Advance(TimeSpan by) => _offset += by;
}
