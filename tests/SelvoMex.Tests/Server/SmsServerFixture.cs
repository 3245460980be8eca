using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using SelvoMex.Stubs.GsmModem;
using SelvoMex.Stubs.SmsGateway;

namespace SelvoMex.Tests.Server;

/// <summary>
/// The server of <see cref="ServerFixture"/> with its SMS worker passing every second and its <c>Sms:*</c> settings
/// pointed at the stand-ins the derived fixture asks for: <see cref="SmsServer"/> the gateway (with an API key) and
/// the modem (with a SIM PIN), <see cref="CreditlessSmsServer"/> a gateway without credit,
/// <see cref="UnconfiguredSmsServer"/> neither.
/// </summary>
public abstract class SmsServerBase : IAsyncLifetime
{
    /// <summary>
    /// Each SMS fixture owns its own server, database and storage, disposed with it.
    /// </summary>
    public ServerFixture Base { get; } = new();

    public WebApplicationFactory<SelvoMex.Server.Program> Host { get; private set; } = null!;

    public SmsGatewayStub Gateway { get; private set; } = null!;

    public GsmModemStub Modem { get; private set; } = null!;

    /// <summary>When the server was ready (local time): its workers' first delays run from here.</summary>
    public DateTime StartedAt { get; private set; }

    /// <summary>The gateway stand-in's starting credit, or <c>null</c> for no gateway.</summary>
    protected abstract decimal? GatewayCredit { get; }

    protected virtual bool WithModem => false;

    public async Task InitializeAsync()
    {
        // A one-second pass keeps the tests' waits for dispatch short.
        var settings = new Dictionary<string, string> { ["Sms:DispatchIntervalSeconds"] = "1" };
        if (GatewayCredit is { } credit)
        {
            // The gateway starts first so that its address can go into the settings.
            Gateway = await SmsGatewayStub.StartAsync(balance: credit, pricePerSegment: 5m, apiKey: "gateway-key");
            settings["Sms:GatewayBaseAddress"] = Gateway.BaseAddress.ToString();
            settings["Sms:GatewayApiKey"] = "gateway-key";
            settings["Sms:GatewaySenderId"] = "CABINET";
        }

        if (WithModem)
        {
            Modem = GsmModemStub.Start(pin: "4321");
            settings["Sms:ModemPortName"] = Modem.PortName;
            settings["Sms:ModemPin"] = "4321";
            settings["Sms:ModemTimeoutSeconds"] = "5";
        }

        // These settings are layered over what ServerFixture already configured.
        Host = Base.WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });
        // Reading Services builds and starts the host, so StartedAt is taken just after the
        // workers begin.
        _ = Host.Services; // starts the server (and its workers) now
        StartedAt = DateTime.Now;
    }

    public async Task<HttpClient> SignInAsync(string username = "admin", string password = "admin1234")
    {
        var client = Host.CreateClient();
        var login = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(username, password, Guid.NewGuid(), WorkstationRole.Doctor));
        login.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await login.Content.ReadFromJsonAsync<LoginResultDto>())!.Token);
        return client;
    }

    /// <summary>Runs <paramref name="work"/> on the server's database (for what no route sets, e.g. <c>Sms.Provider</c>).</summary>
    public async Task<T> DbAsync<T>(Func<SelvoMexDbContext, Task<T>> work)
    {
        using var scope = Host.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<SelvoMexDbContext>());
    }

    /// <summary>
    /// If no setting row has this key, nothing is updated and no error is raised.
    /// </summary>
    public Task SetAsync(string key, string value) =>
        DbAsync(db => db.Settings.Where(s => s.Key == key).ExecuteUpdateAsync(s => s.SetProperty(x => x.Value, value)));

    /// <summary>The journal row of message <paramref name="id"/> once <paramref name="done"/> holds (or after 20 s).</summary>
    public static async Task<SmsMessageRowDto> WaitForAsync(HttpClient client, int id, Func<SmsMessageRowDto, bool> done)
    {
        // At most 101 reads, 200 ms apart, about 20 s. The last row is returned even if done never
        // held, so the caller must still assert.
        for (var attempt = 0; ; attempt++)
        {
            var row = (await client.GetFromJsonAsync<SmsJournalDto>("/api/sms"))!.Rows.Single(r => r.Id == id);
            if (done(row) || attempt == 100)
            {
                return row;
            }

            await Task.Delay(200);
        }
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before the gateway and modem it talks to.
        Base.Dispose();
        Modem?.Dispose();
        if (Gateway is not null)
        {
            await Gateway.DisposeAsync();
        }
    }
}

public sealed class SmsServer : SmsServerBase
{
    /// <summary>
    /// At 5 per segment, a credit of 1000 pays for 200 segments.
    /// </summary>
    protected override decimal? GatewayCredit => 1000m;

    protected override bool WithModem => true;
}

public sealed class CreditlessSmsServer : SmsServerBase
{
    protected override decimal? GatewayCredit => 0m;
}

public sealed class UnconfiguredSmsServer : SmsServerBase
{
    /// <summary>
    /// Null means no gateway, and no modem is configured either.
    /// </summary>
    protected override decimal? GatewayCredit => null;
}
