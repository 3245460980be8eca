using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Documents;
using SelvoMex.Services.Imaging;

namespace SelvoMex.Tests.Server;

/// <summary>
/// <see cref="ServerFixture"/>'s server with documents and images kept in the fixture's own storage
/// folder (Program.cs puts them under the machine-wide <c>%ProgramData%\SelvoMex\Storage</c>).
/// </summary>
public sealed class StorageServerFixture : IDisposable
{
    public ServerFixture Server { get; } = new();

    public WebApplicationFactory<SelvoMex.Server.Program> App { get; }

    /// <summary>
    /// Both storage options are replaced by the fixture's folder, so documents and images share
    /// Server.Storage.
    /// </summary>
    public StorageServerFixture() => App = Server.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
    {
        services.Replace(ServiceDescriptor.Singleton(new DocumentsOptions { StorageDirectory = Server.Storage }));
        services.Replace(ServiceDescriptor.Singleton(new ImagingOptions { StorageDirectory = Server.Storage }));
    }));

    /// <summary>A client signed in as <paramref name="username"/> from a practitioner's workstation.</summary>
    public async Task<HttpClient> SignInAsync(string username = "admin", string password = "admin1234")
    {
        // The client comes from App, not Server, so requests see the replaced storage options.
        var client = App.CreateClient();
        // Each sign-in uses a new workstation id.
        var login = await Replies.Read<LoginResultDto>(client.PostAsJsonAsync("/api/auth/login",
            new LoginRequest(username, password, Guid.NewGuid(), WorkstationRole.Doctor)));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        return client;
    }

    /// <summary>A new adult patient.</summary>
    public async Task<int> NewPatientAsync(HttpClient client, string firstName) =>
        (await Replies.Read<PatientDetailDto>(client.PostAsJsonAsync("/api/patients", new CreatePatientRequest(
            "Test", firstName, "0661" + Random.Shared.Next(100000, 999999), Gender.Female, AgeYears: 30)))).Id;

    public void Dispose() => Server.Dispose();
}

/// <summary>Reading the server's answers in the tests.</summary>
internal static class Replies
{
    /// <summary>The body of a successful answer.</summary>
    public static Task<T> Read<T>(Task<HttpResponseMessage> call) => call.OkAsync<T>();

    /// <summary>"status body", for checking refusals.</summary>
    public static async Task<string> Said(Task<HttpResponseMessage> call) => await Said(await call);

    /// <summary>
    /// Gives e.g. "400 {…}", the status code followed by the raw body.
    /// </summary>
    private static async Task<string> Said(HttpResponseMessage response) =>
        $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
}
