/*
 * Turns a track's ProcessingStatus into the parts of its status cell: a short label, a longer
 * detail text, a colour brush and whether the cell reacts to a click. Each part is a switch on
 * status.Kind. The label and detail texts go through Translations.L, so they follow the current UI
 * language, while the brush choice does not depend on language. DetailText has its own wording
 * only for found years, misses and errors and otherwise reuses ShortLabel, and those three kinds
 * are exactly the ones IsClickable accepts.
 */
using System.Windows.Media;
using DJMusicTagger.App.Models;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// The status cell of a track row: a short label, the detail shown when the cell is clicked, and
/// its colour. Found years, misses and errors can be clicked for their detail.
/// </summary>
public static class StatusBadgeFormatter
{
    /// <summary>
    /// For a found year the genre is appended after a middle dot only when discoveredGenre holds
    /// non-whitespace text, so year 1987 with "Techno" gives "✓ 1987 · Techno" and with null gives
    /// "✓ 1987". AlreadyHasDecade embeds status.Message as it is. The default arm catches Error and
    /// any kind not listed and labels it as an error.
    /// </summary>
    public static string ShortLabel(ProcessingStatus status, string? discoveredGenre) => status.Kind switch
    {
        ProcessingStatusKind.Pending => Translations.L("Wartend", "Pending"),
        ProcessingStatusKind.LookingUp => Translations.L("Suche…", "Looking up…"),
        ProcessingStatusKind.YearFound => string.IsNullOrWhiteSpace(discoveredGenre)
            ? $"✓ {status.Year}"
            : $"✓ {status.Year} · {discoveredGenre}",
        ProcessingStatusKind.YearNotFound => Translations.L("Nicht gefunden", "Not found"),
        ProcessingStatusKind.AlreadyHasDecade => Translations.L($"Hat schon {status.Message}", $"Already {status.Message}"),
        ProcessingStatusKind.Updated => Translations.L("✓ Aktualisiert", "✓ Updated"),
        _ => Translations.L("Fehler", "Error"),
    };

    /// <summary>
    /// The genre line of a found year starts with a newline, so it shows below the year. An error
    /// shows status.Message verbatim and falls back to the generic text only when Message is null;
    /// an empty message passes through unchanged.
    /// </summary>
    public static string DetailText(ProcessingStatus status, string? discoveredGenre) => status.Kind switch
    {
        ProcessingStatusKind.YearFound => Translations.L($"Gefundenes Jahr: {status.Year}", $"Year found: {status.Year}")
            + (string.IsNullOrWhiteSpace(discoveredGenre) ? "" : Translations.L($"\nGefundenes Genre: {discoveredGenre}", $"\nGenre found: {discoveredGenre}")),
        ProcessingStatusKind.YearNotFound => Translations.L(
            "Keine Quelle kannte ein Erscheinungsjahr. Das Jahr kann von Hand eingetragen werden.",
            "No source knew a release year. The year can be entered by hand."),
        ProcessingStatusKind.Error => status.Message ?? Translations.L("Unbekannter Fehler", "Unknown error"),
        _ => ShortLabel(status, discoveredGenre),
    };

    public static Brush ColorBrush(ProcessingStatus status) => status.Kind switch
    {
        ProcessingStatusKind.YearFound or ProcessingStatusKind.Updated => Brushes.SeaGreen,
        ProcessingStatusKind.AlreadyHasDecade => Brushes.RoyalBlue,
        ProcessingStatusKind.YearNotFound => Brushes.DarkOrange,
        ProcessingStatusKind.Error => Brushes.Firebrick,
        _ => Brushes.Gray,
    };

    /// <summary>
    /// Keep this list in step with the arms of DetailText, because for any other kind the detail
    /// only repeats the short label.
    /// </summary>
    public static bool IsClickable(ProcessingStatus status) =>
        status.Kind is ProcessingStatusKind.YearFound or ProcessingStatusKind.YearNotFound or ProcessingStatusKind.Error;
}
