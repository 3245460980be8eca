/*
 * Immutable record of local UI preferences; Default yields Language.Fr and Theme.Dark, chime and
 * announcement enabled, and no printer map.
 */
using SelvoMex.Domain.Enums;
using System.Collections.Generic;

namespace SelvoMex.App.Models;

/// <summary>
/// Snapshot of local UI settings.
/// </summary>
public sealed record UiSettings(
    Language Language,
    Theme Theme,
    bool IsCallChimeEnabled = true,
    bool IsCallAnnouncementEnabled = true,
    IReadOnlyDictionary<string, string>? PrinterByDocumentType = null)
{
    public static UiSettings Default => new(Language.Fr, Theme.Dark);
}
