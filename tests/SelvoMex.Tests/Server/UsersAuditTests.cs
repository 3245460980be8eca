/*
 * Drives the administration routes for user accounts, practitioners and the audit log as the
 * seeded admin. All tests in the class share one ServerFixture, and each uses usernames and
 * practitioner names of its own. Accounts are created, changed and reset through /api/users. Their
 * effect is checked by signing in as them, or through Login, which posts credentials from a fresh
 * client with no token. The audit test reads back the entries its own account actions wrote,
 * filtered by entity, acting user, action and date.
 */
using System.Net;
using System.Net.Http.Json;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>User accounts, practitioners and the audit log (M16), through the admin's routes.</summary>
public sealed class UsersAuditTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Manage_user_accounts_lists_creates_updates_and_resets_a_password()
    {
        var admin = await server.SignInAsync();
        // Creates a secretary with a known starting password.
        var created = await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("accueil.un", "Accueil Un", UserRole.Secretary, null, Language.Fr, "depart123", false)).OkAsync<UserListItemDto>();
        // The search ignores case and matches part of the username.
        var found = await admin.GetFromJsonAsync<List<UserListItemDto>>("/api/users?search=ACCUEIL.u");
        Assert.Equal(created.Id, Assert.Single(found!).Id);

        var updated = await admin.PutAsJsonAsync($"/api/users/{created.Id}",
            new UpdateUserRequest("Accueil Renommé", UserRole.Secretary, null, Language.Ar, true)).OkAsync<UserListItemDto>();
        Assert.Equal(("Accueil Renommé", Language.Ar, true), (updated.FullName, updated.PreferredLanguage, updated.IsActive));

        // Signs in before the reset so the open session can be checked afterwards.
        var user = await server.SignInAsync("accueil.un", "depart123");
        var reset = await admin.PostAsync($"/api/users/{created.Id}/reset-password", null).OkAsync<PasswordResetDto>();
        // The reset ends that session and voids the old password.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("/api/me/preferences")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("accueil.un", "depart123")).StatusCode);
        // The temporary password signs in and demands a password change.
        Assert.True((await Login("accueil.un", reset.TemporaryPassword).OkAsync<LoginResultDto>()).User.ForcePasswordChange);
    }

    [Fact]
    public async Task Manage_practitioners_creates_updates_and_lists_them()
    {
        var admin = await server.SignInAsync();
        var created = await admin.PostAsJsonAsync("/api/users/practitioners",
            new SavePractitionerRequest("Dr Haddad", "Orthodontie", "#1a2b3c", true)).OkAsync<PractitionerListItemDto>();
        // The colour is stored in upper-case hex.
        Assert.Equal("#1A2B3C", created.ColorHex);

        var updated = await admin.PutAsJsonAsync($"/api/users/practitioners/{created.Id}",
            new SavePractitionerRequest("Dr Haddad", "Parodontie", "#00FF00", false)).OkAsync<PractitionerListItemDto>();
        Assert.Equal(("Parodontie", false), (updated.Specialty, updated.IsActive));
        var listed = await admin.GetFromJsonAsync<List<PractitionerListItemDto>>("/api/users/practitioners");
        // The listed practitioner equals the update's reply field for field.
        Assert.Equal(updated, Assert.Single(listed!, p => p.Id == created.Id));
    }

    [Fact]
    public async Task Consult_the_audit_log_finds_the_account_actions_with_its_filters()
    {
        var admin = await server.SignInAsync();
        // Performs five account actions so that each leaves an entry: practitioner created and
        // updated, then user created, updated and reset.
        var practitioner = await admin.PostAsJsonAsync("/api/users/practitioners",
            new SavePractitionerRequest("Dr Audit", null, "#123456", true)).OkAsync<PractitionerListItemDto>();
        await admin.PutAsJsonAsync($"/api/users/practitioners/{practitioner.Id}", new SavePractitionerRequest("Dr Audité", null, "#123456", true));
        var user = await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("docteur.audit", "Docteur Audit", UserRole.Doctor, practitioner.Id, Language.Fr, "depart123", false)).OkAsync<UserListItemDto>();
        await admin.PutAsJsonAsync($"/api/users/{user.Id}", new UpdateUserRequest("Docteur Audit", UserRole.Doctor, practitioner.Id, Language.Fr, true));
        await admin.PostAsync($"/api/users/{user.Id}/reset-password", null);

        var filters = await admin.GetFromJsonAsync<AuditFiltersDto>("/api/audit/filters");
        // The action filter offers at least these five, and the user filter includes admin.
        Assert.Subset(filters!.Actions.ToHashSet(), new HashSet<string> { "UserCreated", "UserUpdated", "PasswordReset", "PractitionerCreated", "PractitionerUpdated" });
        var adminId = Assert.Single(filters.Users, u => u.Username == "admin").UserId;

        // Today is the clock's UTC date, and it bounds the date filters.
        var today = DateOnly.FromDateTime(server.Clock.UtcNow);
        var userPage = await admin.GetFromJsonAsync<AuditPageDto>(
            $"/api/audit?entityType=User&entityId={user.Id}&userId={adminId}&from={today:yyyy-MM-dd}&until={today:yyyy-MM-dd}");
        // Filtered by entity, acting user and today, the user's entries come newest first.
        Assert.Equal(["PasswordReset", "UserUpdated", "UserCreated"], userPage!.Entries.Select(e => e.Action));
        Assert.All(userPage.Entries, e => Assert.Equal("admin", e.Username));
        // An until date of yesterday excludes all of today's entries.
        Assert.Empty((await admin.GetFromJsonAsync<AuditPageDto>($"/api/audit?entityType=User&entityId={user.Id}&until={today.AddDays(-1):yyyy-MM-dd}"))!.Entries);

        var entry = Assert.Single((await admin.GetFromJsonAsync<AuditPageDto>(
            $"/api/audit?entityType=Practitioner&entityId={practitioner.Id}&action=PractitionerUpdated"))!.Entries);
        // Reading one entry by id returns the same entry as the filtered list.
        Assert.Equal(entry, (await admin.GetFromJsonAsync<AuditEntryDetailDto>($"/api/audit/{entry.Id}"))!.Entry);
    }

    [Fact]
    public async Task Account_creation_refuses_a_weak_password_a_taken_username_or_a_doctor_without_practitioner()
    {
        var admin = await server.SignInAsync();
        // Posts an account creation that must fail with 400 and the given error code.
        Task<string> Refused(string code, string username, string password, UserRole role = UserRole.Secretary) => admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest(username, "Quelqu'un", role, null, Language.Fr, password, true)).RefusedAsync(HttpStatusCode.BadRequest, code);

        // A letters-only password is too weak, as is a four-character one (ERR-M16-04).
        await Refused("ERR-M16-04", "faible.un", "motdepasse");
        await Refused("ERR-M16-04", "faible.deux", "a1b2");
        // Usernames are compared trimmed and ignoring case, so " ADMIN " is already taken.
        await Refused("ERR-M16-10", " ADMIN ", "depart123");
        // A doctor account with no practitioner is refused.
        await Refused("ERR-M16-11", "docteur.seul", "depart123", UserRole.Doctor);
    }

    [Fact]
    public async Task Account_rules_refuse_self_demotion_cut_a_disabled_account_and_keep_others_out()
    {
        var admin = await server.SignInAsync();
        var me = (await admin.GetFromJsonAsync<List<UserListItemDto>>("/api/users?search=admin"))!.Single(u => u.Username == "admin");
        // The admin cannot demote its own account to Secretary (ERR-M16-09).
        await admin.PutAsJsonAsync($"/api/users/{me.Id}", new UpdateUserRequest(me.FullName, UserRole.Secretary, null, Language.Fr, true))
            .RefusedAsync(HttpStatusCode.BadRequest, "ERR-M16-09");

        var created = await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("accueil.deux", "Accueil Deux", UserRole.Secretary, null, Language.Fr, "depart123", false)).OkAsync<UserListItemDto>();
        var secretary = await server.SignInAsync("accueil.deux", "depart123");
        // A secretary is forbidden the user list (ERR-M16-07).
        await secretary.GetAsync("/api/users").RefusedAsync(HttpStatusCode.Forbidden, "ERR-M16-07");

        // Disabling the account ends its session, and a later login is Forbidden with ERR-M16-02
        // rather than Unauthorized.
        await admin.PutAsJsonAsync($"/api/users/{created.Id}", new UpdateUserRequest("Accueil Deux", UserRole.Secretary, null, Language.Fr, false)).OkAsync<UserListItemDto>();
        Assert.Equal(HttpStatusCode.Unauthorized, (await secretary.GetAsync("/api/me/preferences")).StatusCode);
        await Login("accueil.deux", "depart123").RefusedAsync(HttpStatusCode.Forbidden, "ERR-M16-02");
    }

    [Fact]
    public async Task Practitioner_rules_refuse_a_bad_colour_and_disabling_one_an_active_account_uses()
    {
        var admin = await server.SignInAsync();
        // A colour name instead of a hex code is refused (ERR-M16-14).
        await admin.PostAsJsonAsync("/api/users/practitioners", new SavePractitionerRequest("Dr Couleur", null, "vert", true))
            .RefusedAsync(HttpStatusCode.BadRequest, "ERR-M16-14");

        var practitioner = await admin.PostAsJsonAsync("/api/users/practitioners",
            new SavePractitionerRequest("Dr Lié", null, "#ABCDEF", true)).OkAsync<PractitionerListItemDto>();
        await admin.PostAsJsonAsync("/api/users",
            new CreateUserRequest("docteur.lie", "Docteur Lié", UserRole.Doctor, practitioner.Id, Language.Fr, "depart123", false)).OkAsync<UserListItemDto>();
        // A practitioner used by an active account cannot be disabled (ERR-M16-15).
        await admin.PutAsJsonAsync($"/api/users/practitioners/{practitioner.Id}", new SavePractitionerRequest("Dr Lié", null, "#ABCDEF", false))
            .RefusedAsync(HttpStatusCode.BadRequest, "ERR-M16-15");
        var listed = await admin.GetFromJsonAsync<List<PractitionerListItemDto>>("/api/users/practitioners");
        // The refusal leaves the practitioner active with its one linked user.
        Assert.True(listed!.Single(p => p.Id == practitioner.Id) is { LinkedUserCount: 1, IsActive: true });
    }

    /// <summary>
    /// Logs in from a fresh client with no token and returns the raw reply.
    /// </summary>
    private Task<HttpResponseMessage> Login(string username, string password) =>
        server.CreateClient().PostAsJsonAsync("/api/auth/login", new LoginRequest(username, password, Guid.NewGuid(), WorkstationRole.Doctor));
}
