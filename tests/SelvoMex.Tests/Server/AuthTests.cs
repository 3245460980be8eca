/*
 * Drives the server's sign-in, sign-out, password-change and health routes over HTTP through one
 * ServerFixture shared by the whole class. The fixture hands out anonymous clients, or clients
 * already carrying a bearer token from SignInAsync. Accounts created and sessions opened in one
 * test stay on the server for the next. The tests check that a token opens protected routes, that
 * a later sign-in on the same workstation revokes the earlier session, that repeated wrong
 * passwords end in throttling, that logout revokes the token, and that a password change is
 * checked before it is stored.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Contracts.Auth;

namespace SelvoMex.Tests.Server;

/// <summary>Sign-in, sign-out and password change (M16), and the health probe.</summary>
public sealed class AuthTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Health_answers_healthy_with_the_last_migration()
    {
        // The probe is called with no token, so it must answer anonymously.
        var health = await server.CreateClient().GetFromJsonAsync<HealthDto>("/api/system/health");
        Assert.Equal("Healthy", health!.Status);
        // The expected value is the name of the newest migration, so adding a migration means
        // updating this string.
        Assert.Equal("20260828154720_BackfillWaitingQueueTicketNumber", health.SchemaVersion);
    }

    [Fact]
    public async Task Log_in_returns_a_token_that_the_routes_accept()
    {
        // Baseline: with no bearer header the users route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.CreateClient().GetAsync("/api/users")).StatusCode);

        var client = await server.SignInAsync();
        var users = await client.GetFromJsonAsync<JsonElement>("/api/users");
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("username").GetString() == "admin");
        // The built-in admin ships with a known password: its first sign-in must change it.
        Assert.True(users.EnumerateArray().Single(u => u.GetProperty("username").GetString() == "admin")
            .GetProperty("forcePasswordChange").GetBoolean());

        // A second sign-in on the same workstation replaces the session open there.
        var workstation = Guid.NewGuid();
        // Local helper that signs in on the one workstation id captured above and returns the new
        // token, so each call opens a fresh session on that same workstation.
        async Task<string> SignInOnWorkstation() => (await (await server.CreateClient().PostAsJsonAsync("/api/auth/login",
            new LoginRequest("admin", "admin1234", workstation))).Content.ReadFromJsonAsync<LoginResultDto>())!.Token;
        var earlier = server.CreateClient();
        // The first token stays on its own client; the second sign-in must invalidate it, so this
        // client's next request is expected to get 401.
        earlier.DefaultRequestHeaders.Authorization = new("Bearer", await SignInOnWorkstation());
        await SignInOnWorkstation();
        Assert.Equal(HttpStatusCode.Unauthorized, (await earlier.GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task Log_in_refuses_a_wrong_password_then_throttles()
    {
        var client = server.CreateClient();
        // The same request is reused for every attempt, so every failure counts against the same
        // username and workstation.
        var wrong = new LoginRequest("secretaire.test", "mauvais1", Guid.NewGuid());
        // Five refusals carry the invalid-credentials code and the sixth attempt gets 429, so a
        // change to the server's attempt limit means changing this count.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            var refused = await client.PostAsJsonAsync("/api/auth/login", wrong);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.Contains("ERR-M16-01", await refused.Content.ReadAsStringAsync());
        }

        var throttled = await client.PostAsJsonAsync("/api/auth/login", wrong);
        Assert.Equal(HttpStatusCode.TooManyRequests, throttled.StatusCode);
        Assert.Contains("ERR-M16-03", await throttled.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Log_out_revokes_the_token()
    {
        var client = await server.SignInAsync();
        // The token is rejected right after logout on the very same client, which shows the server
        // revoked the session rather than the client dropping it.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/users")).StatusCode);
    }

    [Fact]
    public async Task Change_password_needs_the_current_one_and_follows_the_policy()
    {
        var admin = await server.SignInAsync();
        // A fresh account is created so the password changes here leave the admin account
        // untouched for other tests; role and language are sent as raw enum numbers.
        var created = await admin.PostAsJsonAsync("/api/users", new
        {
            username = "compte.test", fullName = "Compte Test", role = 3, practitionerId = (int?)null,
            preferredLanguage = 1, password = "depart123", forcePasswordChange = true,
        });
        created.EnsureSuccessStatusCode();
        var user = await server.SignInAsync("compte.test", "depart123");

        // Returns "ok" on 204 and the response body otherwise, so assertions can search the body
        // for an error code.
        async Task<string> Change(string current, string next, string confirm)
        {
            var response = await user.PostAsJsonAsync("/api/auth/change-password", new ChangePasswordRequest(current, next, confirm));
            return response.StatusCode == HttpStatusCode.NoContent ? "ok" : await response.Content.ReadAsStringAsync();
        }

        // Each refused change must leave the password as it was, which is why the final valid
        // change still gives the original current password.
        Assert.Contains("ERR-M16-06", await Change("faux1234", "nouveau123", "nouveau123"));
        Assert.Contains("ERR-M16-05", await Change("depart123", "nouveau123", "nouveau124"));
        Assert.Contains("ERR-M16-04", await Change("depart123", "courtmot", "courtmot"));
        Assert.Equal("ok", await Change("depart123", "nouveau123", "nouveau123"));
        // Signing in with the new password confirms that the change was stored.
        await server.SignInAsync("compte.test", "nouveau123");
    }
}
