using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Sequencing;

/// <summary>Allocates gap-free "CODE-YYYY-NNNN" numbers from the yearly <c>Sequence</c> counter.</summary>
public static class SequenceAllocator
{
    private const string NumberFormat = "D4";

    /// <summary>
    /// Year bucket that is not tied to a calendar year — numbers continue without any yearly
    /// reset.
    /// </summary>
    public const int ContinuousYear = 0;

    /// <summary>
    /// Returns the next number for <paramref name="code"/>/<paramref name="year"/>, formatted
    /// <c>CODE-YYYY-NNNN</c>, and advances the counter. The caller owns the
    /// <paramref name="db"/> unit of work. The counter row is taken <c>FOR UPDATE</c> before the
    /// read-modify-write, so concurrent allocations serialize and never duplicate.
    /// </summary>
    public static async Task<string> AllocateAsync(
        SelvoMexDbContext db, string code, int year, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);

        // Seeds the counter row so the FOR UPDATE below always has a row to lock. ON CONFLICT DO
        // NOTHING makes this a no-op when the row already exists or a concurrent caller inserts it
        // first.
        await db.Database.ExecuteSqlAsync(
            $"""
            INSERT INTO "Sequence" ("Code", "Year", "NextNumber")
            VALUES ({code}, {year}, 1)
            ON CONFLICT DO NOTHING
            """, cancellationToken);

        // The row lock lasts until the caller's transaction ends. Without it, two callers could
        // read the same NextNumber.
        await db.Database.ExecuteSqlAsync(
            $"""
            SELECT 1 FROM "Sequence"
            WHERE "Code" = {code} AND "Year" = {year}
            FOR UPDATE
            """, cancellationToken);

        var sequence = await db.Sequences
            .FirstOrDefaultAsync(s => s.Code == code && s.Year == year, cancellationToken);
        if (sequence is null)
        {
            sequence = new Sequence { Code = code, Year = year, NextNumber = 1 };
            db.Sequences.Add(sequence);
        }

        var number = sequence.NextNumber;
        // The increment is persisted only when the caller saves the unit of work.
        sequence.NextNumber = number + 1;

        // For example, code "ABC" with ContinuousYear and number 42 gives "ABC-0-0042". D4 pads to
        // at least four digits, and 12345 prints in full.
        return string.Create(
            CultureInfo.InvariantCulture, $"{code}-{year}-{number.ToString(NumberFormat, CultureInfo.InvariantCulture)}");
    }
}
