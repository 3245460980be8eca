using System.Globalization;

namespace SelvoMex.Services.Backup;

/// <summary>
/// Pure logic behind the backup retention policy (no I/O): which local archives are kept and which become deletable.
/// </summary>
public static class BackupRotation
{
    /// <summary>Keep-last-N daily: the most recent N timestamped archives are always retained.</summary>
    public const int DailyRetainedCount = 7;

    /// <summary>
    /// Days within which the newest archive of each ISO week is also retained. Older than this, only the
    /// keep-last-N rule protects an archive.
    /// </summary>
    public const int WeeklyRetentionDays = 30;

    private const string FileNamePrefix = "SelvoMex-";
    private const string TimestampFormat = "yyyy-MM-dd-HHmm";

    /// <summary>
    /// Returns the full paths that may be deleted under the policy, given every archive filename and the current
    /// local date. File names that don't carry the rotation's timestamp convention are ignored (never deleted).
    /// A path is deletable only when it is outside the latest-7 AND is not the newest archive of its ISO week
    /// within the 30-day window.
    /// </summary>
    public static IReadOnlyList<string> SelectFilesToDelete(
        IEnumerable<string> filePaths,
        DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(filePaths);

        // Unrecognised filenames carry no date, so they can never be classified — exclude them up front
        // (they are effectively pinned, which is the safe direction).
        var archives = filePaths
            .Select(path => (Path: path, Timestamp: ParseTimestamp(path)))
            .Where(entry => entry.Timestamp is not null)
            .Select(entry => (Path: entry.Path, Timestamp: entry.Timestamp!.Value))
            .OrderByDescending(entry => entry.Timestamp)
            .ToList();

        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (path, _) in archives.Take(DailyRetainedCount))
        {
            keep.Add(path);
        }

        var cutoff = today.AddDays(-WeeklyRetentionDays);
        foreach (var group in archives.Where(entry => DateOnly.FromDateTime(entry.Timestamp) >= cutoff)
                                      .GroupBy(entry => WeekKey(entry.Timestamp)))
        {
            keep.Add(group.MaxBy(entry => entry.Timestamp).Path);
        }

        return [.. archives.Where(entry => !keep.Contains(entry.Path)).Select(entry => entry.Path)];
    }

    /// <summary>
    /// Parses <c>SelvoMex-yyyy-MM-dd-HHmm</c> out of a path or bare filename. Returns <c>null</c> for anything
    /// that doesn't follow this rotation's own timestamp convention (including a hand-saved <c>SelvoMex-Backup.enbak</c>).
    /// </summary>
    public static DateTime? ParseTimestamp(string filePath)
    {
        ArgumentNullException.ThrowIfNull(filePath);

        string stem = Path.GetFileNameWithoutExtension(filePath);
        if (!stem.StartsWith(FileNamePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return DateTime.TryParseExact(
            stem[FileNamePrefix.Length..], TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    private static (int Year, int Week) WeekKey(DateTime value) =>
        (ISOWeek.GetYear(value), ISOWeek.GetWeekOfYear(value));
}

public sealed record BackupRunResult(BackupRunOutcome Outcome, Domain.Entities.Backup? Backup)
{
    /// <summary>No backup was created because another run was already in flight.</summary>
    public static BackupRunResult AlreadyRunning { get; } = new(BackupRunOutcome.AlreadyRunning, null);

    /// <summary>No backup was created because one already ran today.</summary>
    public static BackupRunResult Skipped { get; } = new(BackupRunOutcome.SkippedAlreadyDoneToday, null);
}
