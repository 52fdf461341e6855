/*
 * Turns one scanned MusicFile into tag writes. UpdateGenreAsync decides whether the file needs
 * work, builds the new genre through BuildNewGenre, chooses title, artist and year values from the
 * settings, records prior values with the shared WriteUndoManager and then writes through a
 * UniversalTagWriter. ComputeGenreString runs the same genre build without writing.
 * UndoLastSessionAsync hands that same writer to the undo manager. The AppSettings instance is
 * shared state, because BuildNewGenre can append to its GenreMappings list, so later files in the
 * same run see the new mappings. A completed write is counted with the license manager, and any
 * exception inside the write block becomes a failed UpdateResult.
 */
using DJMusicTagger.App.License;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

/// <summary>
/// Writes the detected decade (and, when enabled, the looked-up genre) into the
/// existing genre field. Title and artist are only written when a repair or
/// fill-from-filename option applies. Files whose genre already holds the
/// decade are skipped (<see cref="MusicFile.HasCompleteDecadeInGenre"/>).
/// </summary>
public sealed class TagUpdateService
{
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// One writer instance serves the write, the verification read and the session undo.
    /// </summary>
    private readonly UniversalTagWriter _writer = new();

    /// <summary>
    /// The parameterless form binds to LicenseManager.Shared, so every default-constructed service
    /// reports processed files to that same instance.
    /// </summary>
    public TagUpdateService()
        : this(LicenseManager.Shared) { }

    public TagUpdateService(LicenseManager licenseManager)
    {
        _licenseManager = licenseManager;
    }

    public async Task<UpdateResult> UpdateGenreAsync(MusicFile file, AppSettings settings)
    {
        // A genre that already holds the decade counts as success with a null WrittenGenre.
        // Nothing is written, registered for undo or counted, and this holds even when genre
        // lookup is also enabled.
        if (settings.WriteDecadeToGenre && file.HasCompleteDecadeInGenre)
        {
            DebugLogger.Shared.Log(
                $"SKIP (Jahrzehnt vorhanden): {file.FileName} genre=\"{file.Genre}\"",
                DebugLogger.Level.Write);
            return new UpdateResult(file, true, null, null);
        }

        string? decade = null;
        if (settings.WriteDecadeToGenre)
        {
            // With decade writing on, a file without a target decade fails here, before any undo
            // entry or write, so it leaves no trace in the session.
            if (file.TargetDecade is null)
            {
                DebugLogger.Shared.Log("SKIP (kein Jahrzehnt): " + file.FileName, DebugLogger.Level.Write);
                return new UpdateResult(file, false,
                    Translations.L("Kein Jahrzehnt verfügbar (kein Jahr ermittelt)",
                                   "No decade available (no year found)"), null);
            }
            decade = file.TargetDecade;
        }

        // The genre is built outside the try block below, so an exception from BuildNewGenre
        // reaches the caller rather than becoming a failed result.
        var newGenre = BuildNewGenre(file, decade, settings, out var genreLog);
        DebugLogger.Shared.Log(genreLog, DebugLogger.Level.Write);
        DebugLogger.Shared.Log(
            $"WRITE: {file.FileName} | genre \"{file.Genre}\" → \"{newGenre}\" | year={file.EffectiveYear?.ToString() ?? "nil"} | format={file.Format}",
            DebugLogger.Level.Write);

        try
        {
            // Broken tags: title/artist are repaired when the repair option is
            // on and the auto-fix actually fired; otherwise existing titles are
            // preserved and we only fill what is missing.
            string? writeTitle = null;
            string? writeArtist = null;
            // For the session undo: the prior value — but ONLY if the
            // write will actually change the tag. Recording an unchanged
            // prior would later undo nothing.
            string? priorTitle = null;
            string? priorArtist = null;
            // Repair takes precedence: when it applies, the filename fill below is not consulted,
            // and the model's already-fixed Title and Artist are written as they are.
            if (settings.RepairBrokenTagStructure && file.WasAutoFixed)
            {
                writeTitle = file.Title;
                writeArtist = file.Artist;
                if (file.Title != file.TagTitle) priorTitle = file.TagTitle;
                if (file.Artist != file.TagArtist) priorArtist = file.TagArtist;
                DebugLogger.Shared.Log(
                    $"REPAIR: title='{file.Title}' artist='{file.Artist}' | {file.FileName}",
                    DebugLogger.Level.Write);
            }
            else if (settings.FillEmptyTagsFromFilename)
            {
                // Write tags from the filename when the tags are missing
                // (style "Artist - Title").
                var resolved = FilenameParser.Fill(file.TagTitle, file.TagArtist,
                    Path.GetFileNameWithoutExtension(file.FileName));
                // When Fill reports a title taken from the name, it is written only if it is
                // non-empty and differs from the current tag title, and the old tag title becomes
                // the undo prior.
                if (resolved.TitleFromName && resolved.Title.Length > 0 && resolved.Title != file.TagTitle)
                {
                    writeTitle = resolved.Title;
                    priorTitle = file.TagTitle;
                }
                // The artist is not compared with the current tag: any non-empty name-derived
                // artist is written and its prior recorded.
                if (resolved.ArtistFromName && resolved.Artist.Length > 0)
                {
                    writeArtist = resolved.Artist;
                    priorArtist = file.TagArtist;
                }
                if (writeTitle is not null || writeArtist is not null)
                    DebugLogger.Shared.Log(
                        $"TAGS FÜLLEN: title '{file.TagTitle}' → '{writeTitle ?? file.TagTitle}', " +
                        $"artist '{file.TagArtist}' → '{writeArtist ?? file.TagArtist}' | {file.FileName}",
                        DebugLogger.Level.Write);
            }

            // Registration happens before the write and snapshots genre and year as they were read
            // into the model. The title and artist priors are null unless the repair or fill
            // branch set them.
            WriteUndoManager.Shared.Register(file.FilePath, file.Format, file.Genre, file.Year, priorTitle, priorArtist);

            int? effectiveYearForWrite;
            // Remix rule: in OriginalYear mode, with no original year for the decade and a
            // discovered year that differs from the tagged one, EffectiveYear is written even when
            // OverwriteExistingYear is off.
            if (settings.RemixYearMode == RemixYearMode.OriginalYear
                && file.OriginalYearForDecade is null
                && file.DiscoveredYear != file.Year)
            {
                effectiveYearForWrite = file.EffectiveYear;
            }
            else
            {
                // Otherwise null is passed unless overwriting is enabled or the file has no year.
                // For example, Year 1998 with overwrite off gives null, while a missing Year gives
                // EffectiveYear.
                effectiveYearForWrite = settings.OverwriteExistingYear || file.Year is null
                    ? file.EffectiveYear
                    : null;
            }

            await _writer.WriteGenreAsync(file.FilePath, newGenre, file.Format, effectiveYearForWrite,
                writeTitle, writeArtist);

            // The model takes the filled values only after the write returns, so a failed write
            // leaves Title and Artist untouched. In repair mode they already equal writeTitle and
            // writeArtist, so these assignments are skipped.
            if (writeTitle is not null
                && !(settings.RepairBrokenTagStructure && file.WasAutoFixed))
                file.Title = writeTitle;
            if (writeArtist is not null
                && !(settings.RepairBrokenTagStructure && file.WasAutoFixed))
                file.Artist = writeArtist;

            // Verification
            string? verified = null;
            // The read-back only feeds the log. If it throws, verified stays null and the result
            // is still success.
            try
            {
                verified = await _writer.ReadGenreAsync(file.FilePath, file.Format);
            }
            catch
            {
                // best effort
            }
            DebugLogger.Shared.Log($"VERIFY: genre='{verified ?? "nil"}' | {file.FileName}", DebugLogger.Level.Write);

            // Each successful write counts as one processed file.
            _licenseManager.RecordFileProcessed();

            return new UpdateResult(file, true, null, newGenre);
        }
        catch (Exception error)
        {
            DebugLogger.Shared.Log($"WRITE FAILED: {file.FileName} — {error.Message}", DebugLogger.Level.Error);
            return new UpdateResult(file, false, error.Message, null);
        }
    }

    /// <summary>
    /// Builds the genre string the same way as UpdateGenreAsync, without writing.
    /// Returns null when no decade is available while WriteDecadeToGenre is on,
    /// or when the resulting genre is empty.
    /// </summary>
    public string? ComputeGenreString(MusicFile file, AppSettings settings)
    {
        // Unlike UpdateGenreAsync, this does not skip files whose genre already holds the decade.
        // It shares BuildNewGenre's side effect of growing settings.GenreMappings when auto-add is
        // on.
        string? decade = null;
        if (settings.WriteDecadeToGenre)
        {
            if (file.TargetDecade is null)
                return null;
            decade = file.TargetDecade;
        }

        var newGenre = BuildNewGenre(file, decade, settings, out var genreLog);
        DebugLogger.Shared.Log(genreLog, DebugLogger.Level.Write);
        return string.IsNullOrEmpty(newGenre) ? null : newGenre;
    }

    /// <summary>
    /// Assembles the genre in two stages, a genre base and then the decade label, and returns a log
    /// line that shows each stage.
    /// </summary>
    private static string BuildNewGenre(MusicFile file, string? decade, AppSettings settings, out string logLine)
    {
        string mappingNote = "–";
        string discoveredRaw = "–";
        var existing = file.Genre.Trim();

        // Clean the existing genre of ALL known decade tags before building the new
        // value so stale tags from other mode runs don't accumulate (e.g. a track
        // tagged "2000s" that now lands in 90s-Charts gets its old tag removed first).
        // Only strips decades when a write mode is active.
        bool anyWriteMode = settings.WriteDecadeToGenre || settings.EnableGenreLookup;
        string cleanedExisting = existing;
        // Decade removal is plain substring replacement over every known decade. If "90s" were in
        // the list, "House 90s" would become "House " and then "House" after the Trim.
        if (anyWriteMode)
        {
            foreach (var kd in DecadeCalculator.KnownDecades(settings.DecadeRules))
                cleanedExisting = cleanedExisting.Replace(kd, "");
        }
        string existingClean = cleanedExisting.Trim();

        // 1) Genre contribution (online lookup or existing, with mapping rules).
        string genreContribution;
        // A null or empty discovered genre falls through to the else branch, so a file without a
        // lookup result keeps its cleaned existing genre.
        if (settings.EnableGenreLookup && !string.IsNullOrEmpty(file.DiscoveredGenre))
        {
            var raw = file.DiscoveredGenre!;
            discoveredRaw = raw.Trim();
            // mappingNote only labels the log line. It is computed before the auto-add below, so a
            // label added in this call is logged as new rather than as a user mapping.
            mappingNote = !settings.ApplyGenreMappings ? "Zuordnungen aus"
                : GenreMapping.Contains(discoveredRaw, settings.GenreMappings) ? "Nutzer-Mapping"
                : settings.AutoAddGenreMappings ? "Auto-Mapping neu"
                : "ohne Eintrag";
            // Mapping uses the untrimmed raw text, while the Contains check and the auto-add use
            // the trimmed label.
            var mapped = settings.ApplyGenreMappings
                ? GenreMapping.Apply(raw, settings.GenreMappings)
                : raw;

            // Auto-add: grow the shared mapping list so the same section always
            // resolves to the same consolidated genre in future runs. Only when
            // the source label is not already known.
            if (settings.AutoAddGenreMappings && settings.ApplyGenreMappings)
            {
                var sourceLabel = raw.Trim();
                if (sourceLabel.Length > 0 && !GenreMapping.Contains(sourceLabel, settings.GenreMappings))
                {
                    var target = GenreText.TitleCaseIfLower(sourceLabel);
                    settings.GenreMappings.Add(new GenreMapping(sourceLabel, target));
                    DebugLogger.Shared.Log(
                        $"AUTO-MAPPING: \"{sourceLabel}\" → \"{target}\"",
                        DebugLogger.Level.Write);
                }
            }

            // Three cases follow. Overwrite or an empty existing genre takes mapped alone, a
            // case-insensitive substring match or a blank mapped keeps the existing genre, and
            // anything else appends. For example, existing "Deep House" with mapped "house" stays
            // "Deep House", while existing "House" with mapped "Techno" gives "House Techno".
            if (settings.GenreOverwriteExisting || existingClean.Length == 0)
            {
                genreContribution = mapped;
            }
            else if (existingClean.ToLowerInvariant().Contains(mapped.ToLowerInvariant().Trim())
                     || mapped.ToLowerInvariant().Trim().Length == 0)
            {
                genreContribution = existingClean;
            }
            else
            {
                genreContribution = existingClean + " " + mapped;
            }
        }
        else
        {
            // Without a lookup result, the cleaned existing genre is the base, and mapping rules
            // apply only when it is non-empty.
            genreContribution = existingClean;
            if (settings.ApplyGenreMappings && genreContribution.Length > 0)
                genreContribution = GenreMapping.Apply(genreContribution, settings.GenreMappings);
        }
        genreContribution = GenreText.TitleCaseIfLower(genreContribution);

        // 2) Decade label contribution.
        var decadeLabel = settings.WriteDecadeToGenre && decade is not null ? decade : "–";
        var newGenre = settings.WriteDecadeToGenre && decade is not null
            ? DecadeCalculator.GenreWithDecade(genreContribution, decade)
            : genreContribution;

        logLine = $"GENRE: vorhanden='{existing}' → bereinigt='{existingClean}' | Quelle roh='{discoveredRaw}' → {mappingNote} → Basis='{genreContribution}' | Label='{decadeLabel}' → '{newGenre}' | {file.FileName}";

        return newGenre;
    }

    /// <summary>
    /// Restores every recorded change of the last processing run (genre plus any
    /// title/artist rename, based on the in-memory snapshot).
    /// </summary>
    public Task<WriteUndoManager.UndoResult> UndoLastSessionAsync()
        => WriteUndoManager.Shared.UndoAsync(_writer);

    /// <param name="WrittenGenre">The genre string that was written, when genre processing ran.</param>
    public sealed record UpdateResult(MusicFile File, bool Success, string? ErrorMessage, string? WrittenGenre);
}
