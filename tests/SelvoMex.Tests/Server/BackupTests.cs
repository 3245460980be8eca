/*
 * Runs backups and restores against a server whose backup folders all sit inside the fixture's own
 * storage folder. BackupServer wraps a ServerFixture in a derived host. That host sets the
 * external backup path and swaps the registered BackupOptions for a copy that keeps every other
 * field but points the local archive folder and the Storage tree under the fixture. BackupTests
 * shares one BackupServer across its tests, so archives, files and the fixture clock carry over
 * from one test to the next. The tests cover manual backups and their listing, validating and
 * restoring an archive, refusing a file that is not an archive, and a login-triggered run being
 * skipped after a scheduled one.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelvoMex.Domain.Contracts.Auth;
using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Backups;
using SelvoMex.Services.Backup;

namespace SelvoMex.Tests.Server;

/// <summary>
/// The server of <see cref="ServerFixture"/> with <c>Backup:ExternalPath</c> set and its archives and Storage
/// tree under the fixture's own folder (BackupOptions has no setting for them, so its registration is replaced).
/// </summary>
public sealed class BackupServer : IDisposable
{
    /// <summary>
    /// Owned by this wrapper and disposed with it.
    /// </summary>
    public ServerFixture Server { get; } = new();

    /// <summary>
    /// Clients and services must come from this derived host rather than from Server directly, or
    /// they would not see the replaced options.
    /// </summary>
    public WebApplicationFactory<SelvoMex.Server.Program> Host { get; }

    public string LocalDirectory => Path.Combine(Server.Storage, "Backups");

    public string ExternalDirectory => Path.Combine(Server.Storage, "External");

    /// <summary>Set with a trailing separator, as a configured folder may be written.</summary>
    public string StorageDirectory => Path.Combine(Server.Storage, "Storage") + Path.DirectorySeparatorChar;

    /// <summary>
    /// The builder callback runs when the host is first built, and it reads the directory
    /// properties, which derive from Server.Storage.
    /// </summary>
    public BackupServer() => Host = Server.WithWebHostBuilder(builder =>
    {
        builder.UseSetting("Backup:ExternalPath", ExternalDirectory);
        builder.ConfigureTestServices(services =>
        {
            // Reads the instance behind the last BackupOptions registration, so the server must
            // register BackupOptions as a ready-made instance or reading its fields fails.
            var options = (BackupOptions)services.Last(d => d.ServiceType == typeof(BackupOptions)).ImplementationInstance!;
            // Every field is copied except the two folders, which are pointed under the fixture.
            services.Replace(ServiceDescriptor.Singleton(new BackupOptions
            {
                ConnectionString = options.ConnectionString, Passphrase = options.Passphrase, PgToolsBin = options.PgToolsBin,
                ExternalPath = options.ExternalPath, ScheduledTime = options.ScheduledTime,
                LocalDirectory = LocalDirectory, StorageDirectory = StorageDirectory,
            }));
        });
    });

    public async Task<HttpClient> SignInAsync()
    {
        var client = Host.CreateClient();
        // A new workstation id per call keeps the sessions of earlier clients alive, since a
        // second sign-in on one workstation replaces the first.
        var login = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest("admin", "admin1234", Guid.NewGuid(), WorkstationRole.Doctor));
        login.EnsureSuccessStatusCode();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await login.Content.ReadFromJsonAsync<LoginResultDto>())!.Token);
        return client;
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>Manual and scheduled backups, their history, and restore (M17).</summary>
public sealed class BackupTests(BackupServer backups) : IClassFixture<BackupServer>
{
    /// <summary>
    /// Fails the test with the server's own error message when the backup reports failure, so
    /// callers can rely on the archive existing.
    /// </summary>
    private static async Task<BackupDto> BackUpAsync(HttpClient client)
    {
        var backup = await client.PostAsync("/api/backups", null).OkAsync<BackupDto>();
        Assert.True(backup.Success, backup.ErrorMessage);
        return backup;
    }

    [Fact]
    public async Task Manual_backup_is_made_listed_and_copied_to_the_external_path()
    {
        var client = await backups.SignInAsync();
        var backup = await BackUpAsync(client);

        // Both copies must land directly in the configured folders, compared by parent directory.
        Assert.Equal(backups.LocalDirectory, Path.GetDirectoryName(backup.LocalPath));
        Assert.Equal(backups.ExternalDirectory, Path.GetDirectoryName(backup.ExternalPath));
        Assert.True(File.Exists(backup.LocalPath) && File.Exists(backup.ExternalPath));
        Assert.Contains(await client.GetFromJsonAsync<BackupDto[]>("/api/backups"), b => b.Id == backup.Id && b.TriggeredBy == BackupTrigger.Manual);
        // Restore candidates list the local and the external copy separately, told apart by
        // IsExternal.
        var candidates = await client.GetFromJsonAsync<RestoreCandidateDto[]>("/api/restore/candidates");
        Assert.Contains(candidates!, c => c.FilePath == backup.LocalPath && !c.IsExternal);
        Assert.Contains(candidates!, c => c.FilePath == backup.ExternalPath && c.IsExternal);
    }

    [Fact]
    public async Task Restore_validates_the_archive_and_brings_back_a_record_changed_afterwards()
    {
        var client = await backups.SignInAsync();
        // A database row and a Storage file are both captured before the backup and changed after
        // it, so the restore must bring back both the database and the file tree.
        var laboratoryId = (await client.PostAsJsonAsync("/api/laboratories", new SaveLaboratoryRequest("Labo Avant", null, null, null)).OkAsync<LaboratoryDto>()).Id;
        var storedFile = Path.Combine(backups.StorageDirectory, "note.txt");
        Directory.CreateDirectory(backups.StorageDirectory);
        await File.WriteAllTextAsync(storedFile, "avant");
        var backup = await BackUpAsync(client);
        await client.PutAsJsonAsync($"/api/laboratories/{laboratoryId}", new SaveLaboratoryRequest("Labo Après", null, null, null)).OkAsync<LaboratoryDto>();
        await File.WriteAllTextAsync(storedFile, "après");

        var validation = await client.PostAsJsonAsync("/api/restore/validate", new ValidateRestoreRequest(backup.LocalPath, null)).OkAsync<RestoreValidationDto>();
        Assert.True(validation.IsValid, validation.ErrorCode);
        Assert.Equal(validation.ApplicationSchemaVersion, validation.ArchiveSchemaVersion);

        // The confirmation word must match exactly: the lowercase form is refused with the
        // mismatch code and nothing is restored.
        await client.PostAsJsonAsync("/api/restore", new RestoreRequest(backup.LocalPath, null, "restaurer"))
            .RefusedAsync(HttpStatusCode.BadRequest, RestoreService.ConfirmationMismatchCode);

        backups.Server.Clock.Advance(TimeSpan.FromMinutes(2)); // the precaution archive gets its own name
        // The report returns the path of the precaution archive taken of the current state before
        // restoring.
        var restored = await client.PostAsJsonAsync("/api/restore", new RestoreRequest(backup.LocalPath, null, "RESTAURER")).OkAsync<RestoreReportDto>();
        Assert.True(File.Exists(restored.PrecautionBackupPath));

        var laboratories = await client.GetFromJsonAsync<LaboratoryDto[]>("/api/laboratories");
        Assert.Equal("Labo Avant", laboratories!.Single(l => l.Id == laboratoryId).Name);
        Assert.Equal("avant", await File.ReadAllTextAsync(storedFile));
    }

    [Fact]
    public async Task A_file_that_is_not_a_backup_is_refused()
    {
        var client = await backups.SignInAsync();
        // The name and extension look like an archive but the content is plain text, so validation
        // must look at the content; the .txt variant is never written, so that case is a path that
        // does not exist, and both get the same code.
        var fake = Path.Combine(backups.Server.Storage, "SelvoMex-2020-01-01-0000.fcbak");
        await File.WriteAllTextAsync(fake, "pas une sauvegarde");

        foreach (var path in new[] { fake, Path.ChangeExtension(fake, ".txt") })
        {
            var validation = await client.PostAsJsonAsync("/api/restore/validate", new ValidateRestoreRequest(path, null)).OkAsync<RestoreValidationDto>();
            Assert.Equal((false, RestoreService.NotAnArchiveCode), (validation.IsValid, validation.ErrorCode));
        }

        // Restore itself applies the same check and refuses with 400.
        await client.PostAsJsonAsync("/api/restore", new RestoreRequest(fake, null, "RESTAURER")).RefusedAsync(HttpStatusCode.BadRequest, RestoreService.NotAnArchiveCode);
    }

    [Fact]
    public async Task Scheduled_backup_runs_and_a_login_backup_is_skipped_the_same_day()
    {
        // Moving a day ahead leaves behind the backups made by earlier tests, so the scheduled run
        // is not itself skipped.
        backups.Server.Clock.Advance(TimeSpan.FromDays(1));
        // The runner comes from a scope of the derived host, so it works with the replaced
        // options.
        using var scope = backups.Host.Services.CreateScope();
        var runner = scope.ServiceProvider.GetRequiredService<BackupRunner>();

        var scheduled = await runner.RunAsync(BackupTrigger.Scheduled);
        Assert.Equal(BackupRunOutcome.Completed, scheduled.Outcome);
        Assert.True(scheduled.Backup!.Success && File.Exists(scheduled.Backup.LocalPath), scheduled.Backup.ErrorMessage);
        // Once a scheduled run has completed today, a login-triggered run is skipped.
        Assert.Equal(BackupRunOutcome.SkippedAlreadyDoneToday, (await runner.RunAsync(BackupTrigger.Login)).Outcome);
    }
}
