/*
 * Starts the test server on a free loopback port and points the App's ApiClient at it through
 * in-memory configuration. It logs in through the App's own auth client, then calls one read route
 * of each client. Each typed result is serialized back to JSON and compared with the raw JSON that
 * a separately signed-in HttpClient gets from the same route. Steady strips clock-dependent
 * properties from both trees first, so two reads taken moments apart can still match. TestSession
 * carries the token from the login into every later client call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Tests.Server;

namespace SelvoMex.Tests.App;

/// <summary>
/// The App's 22 API clients, compiled from their source files, against the server listening on a real port
/// (<c>Server:BaseUrl</c>, as the App reads it): one route of each client, read back against what the server holds.
/// </summary>
public sealed class ApiClientsTests : IDisposable
{
    /// <summary>
    /// Web defaults write the typed result with camelCase names, so its JSON tree can be compared
    /// property by property with the raw server JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own server, which
    /// Dispose shuts down afterwards.
    /// </summary>
    private readonly ServerFixture _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Each_client_reads_what_the_server_holds()
    {
        // Binding to port 0 lets the operating system pick a free loopback port. The probe is
        // stopped at once so the server can bind that same port.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        // The server is made to listen on the chosen port before it starts, because the App's
        // client reaches it only through the configured base URL.
        _server.UseKestrel(port);
        _server.StartServer();
        // Server:BaseUrl is the only key supplied, and ApiClient reads it the way the App does.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Server:BaseUrl"] = $"http://127.0.0.1:{port}" }).Build();
        var session = new TestSession();
        using var api = new ApiClient(config, session, NullLogger<ApiClient>.Instance);

        // Auth: the App's own login opens the session every other client rides on.
        var login = await new AuthApiClient(api).LoginAsync(new LoginRequest("admin", "admin1234", Guid.NewGuid(), WorkstationRole.Doctor));
        // Every later client call goes out with this token. Before it is set, TestSession reports
        // the session as not authenticated.
        session.Token = login.Token;
        // This second, independent HttpClient from the fixture reads the server's raw JSON, so the
        // comparison does not go through the client code under test.
        var http = await _server.SignInAsync();

        // The same route read raw from the server and through the client: the typed result carries all of it
        // (the server's clock readings, which move between the two reads, aside).
        async Task Same<T>(Task<T> viaClient, string route)
        {
            // Serializing the typed result back to a node means any server property the DTO drops
            // or renames is missing here, and DeepEquals fails.
            var mine = Steady(JsonSerializer.SerializeToNode(await viaClient, Web));
            var held = Steady(JsonNode.Parse(await http.GetStringAsync(route)));
            Assert.True(JsonNode.DeepEquals(held, mine), $"{route}\nserver: {held?.ToJsonString()}\nclient: {mine?.ToJsonString()}");
        }

        // Patients: created through the client, read back raw.
        var patients = new PatientsApiClient(api);
        // The patient created here supplies the Id for every patient-scoped route below.
        var created = await patients.CreateAsync(new CreatePatientRequest("Client", "Api", "0550 11 22 33"));
        // This raw read confirms that the creation reached the server and stored the submitted
        // last name.
        var held = await http.GetFromJsonAsync<PatientDetailDto>($"/api/patients/{created.Id}");
        Assert.Equal("Client", held!.LastName);
        await Same(patients.GetSummaryAsync(created.Id), $"/api/patients/{created.Id}/summary");

        // The server's clock, not the machine's, decides "today", so the agenda, queue, revenue
        // and report routes ask for the same day on both sides.
        var today = DateOnly.FromDateTime(_server.Clock.LocalNow);
        var d = today.ToString("yyyy-MM-dd");
        // This is the raw query's lower bound, matching the AddDays(-30) range passed to the
        // reports client below.
        var from = today.AddDays(-30).ToString("yyyy-MM-dd");
        var appointments = new AppointmentsApiClient(api);
        await Same(new SystemApiClient(api).GetLicenseAsync(), "/api/system/license");
        await Same(new DashboardApiClient(api).GetDashboardAsync(), "/api/dashboard");
        await Same(appointments.GetAgendaAsync(today, today), $"/api/agenda?from={d}&to={d}");
        // The waiting-queue client is built over the patients and appointments clients as well as
        // the shared ApiClient.
        await Same(new WaitingQueueApiClient(api, patients, appointments).GetDayAsync(today), $"/api/waiting-queue?date={d}");
        await Same(new PrescriptionsApiClient(api).GetTemplatesAsync(), "/api/prescription-templates");
        await Same(new BillingApiClient(api).GetBillableActsAsync(created.Id), $"/api/billing/patient/{created.Id}/billable-acts");
        await Same(new PaymentsApiClient(api).GetDebtorsAsync(), "/api/payments/debtors");
        await Same(new RevenuesApiClient(api).GetDayAsync(today), $"/api/revenues/day/{d}");
        await Same(new ExpensesApiClient(api).GetCategoriesAsync(true), "/api/expenses/categories?includeInactive=true");
        await Same(new WorkOrdersApiClient(api).GetLaboratoriesAsync(true), "/api/laboratories?includeInactive=true");
        await Same(new StockApiClient(api).GetListAsync(), "/api/stock/items");
        await Same(new RemindersApiClient(api).GetRemindersAsync(), "/api/reminders");
        await Same(new SmsApiClient(api).GetTemplatesAsync(), "/api/sms-templates");
        // The client receives the enum while the raw route uses ReportCatalog's display code. The
        // trees match only if both ask for the same report and range.
        await Same(new ReportsApiClient(api).GetReportAsync(ReportCode.Rpt01, new ReportQueryDto(today.AddDays(-30), today)),
            $"/api/reports/{ReportCatalog.ToDisplayCode(ReportCode.Rpt01)}?from={from}&to={d}");
        await Same(new DocumentsApiClient(api).ListForPatientAsync(created.Id), $"/api/documents/patient/{created.Id}");
        await Same(new FiscalApiClient(api).GetProfileAsync(), "/api/fiscal/profile");
        await Same(new SettingsApiClient(api).GetCabinetIdentityAsync(), "/api/settings/cabinet");
        await Same(new UsersApiClient(api).ListUsersAsync(), "/api/users");
        await Same(new BackupsApiClient(api).GetHistoryAsync(), "/api/backups");
        await Same(new ImagesApiClient(api).GetGalleryAsync(created.Id), $"/api/patients/{created.Id}/images");
        // Beyond structural equality, the user list must contain the admin account that opened the
        // session.
        Assert.Contains(await new UsersApiClient(api).ListUsersAsync(), u => u.Username == "admin");
    }

    /// <summary>
    /// Walks the tree in place and returns the same node. In each object it removes every property
    /// whose name contains "now" (any case) or ends with "generatedAt", then descends into the
    /// remaining values. Arrays are walked element by element, and primitives and nulls pass
    /// through. Example: {"serverNow":1,"items":[{"generatedAt":2,"id":3}]} becomes
    /// {"items":[{"id":3}]}.
    /// </summary>
    private static JsonNode? Steady(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // The matching keys are copied to a list before any removal, because the object cannot
            // be modified while it is being enumerated.
            foreach (var name in obj.Select(p => p.Key).Where(k => k.Contains("now", StringComparison.OrdinalIgnoreCase) || k.EndsWith("generatedAt", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                obj.Remove(name);
            }

            // The values are also snapshotted. Each nested object or array is cleaned in place by
            // the recursive call.
            foreach (var child in obj.Select(p => p.Value).ToList())
            {
                Steady(child);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                Steady(child);
            }
        }

        return node;
    }

    /// <summary>The session the App keeps after login: <see cref="ApiClient"/> reads only its token.</summary>
    private sealed class TestSession : ISessionService
    {
        /// <summary>
        /// The token is the only state kept. The test sets it after login, Open and Unlock replace
        /// it, and Close clears it.
        /// </summary>
        public string? Token { get; set; }
        public bool IsAuthenticated => Token is not null;
        /// <summary>
        /// The remaining members return fixed values: never locked, no current user, no timestamps.
        /// </summary>
        public bool IsLocked => false;
        public LoggedInUserDto? CurrentUser => null;
        public DateTime? LoginAtLocal => null;
        public DateTime? LockedAtLocal => null;
        /// <summary>
        /// Every module reports AccessLevel.None, so nothing here depends on permissions.
        /// </summary>
        public AccessLevel GetAccessLevel(string moduleCode) => AccessLevel.None;
        public void Open(LoginResultDto login) => Token = login.Token;
        public void Lock() { }
        public void Unlock(LoginResultDto login) => Token = login.Token;
        public void Close() => Token = null;
        /// <summary>
        /// The accessors discard handlers, so subscribing is accepted but no state change is ever
        /// reported.
        /// </summary>
        public event EventHandler? StateChanged { add { } remove { } }
    }
}
