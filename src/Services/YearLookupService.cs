/*
 * Resolves a release year and a genre for one music file through a fixed cascade: a plausible
 * existing year tag, then mashup parts resolved one by one, then MusicBrainz and Spotify over the
 * title and its cleaned variants, then a held-back weak MusicBrainz hit, Wikidata, and finally an
 * AI provider. A private LookupContext carries the file, settings, AI service and artist through
 * every step and collects shared state: the latest MusicBrainz genre, the first weak MusicBrainz
 * hit, and year suggestions that are shown instead of written. A strong hit goes through
 * FinishHitAsync, which may replace the year with an earlier Wikidata year and fills the genre
 * through ResolveGenreAsync's chain of Discogs, Spotify, Last.fm and AI. Every path ends in a
 * CoreResult whose null year means that nothing confirmed was found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;
using DJMusicTagger.App.AiProviders;

namespace DJMusicTagger.App.Services;

/// <summary>
/// Holds one client per online service; each instance is reused for every lookup made through this
/// object.
/// </summary>
public sealed class YearLookupService
{
    /// <summary>
    /// Per-file state handed to every lookup step; WeakMusicBrainz, MbGenre and Suggestions are
    /// written during the search and read by later fallbacks, so one instance belongs to a single
    /// file's lookup.
    /// </summary>
    private sealed class LookupContext
    {
        public required MusicFile File      { get; init; }
        public required AppSettings Settings { get; init; }
        public required IAiService Ai       { get; init; }
        /// <summary>
        /// Gates every AI call in the cascade and in the genre chains; Ai must still be supplied
        /// when this is false.
        /// </summary>
        public required bool AiAvailable    { get; init; }
        public required string Artist       { get; init; }
        public required string Album        { get; init; }
        public string FileName              => File.FileName;

        /// <summary>Unsicherer MB-Treffer (nur einer von mehreren Interpreten passt). Wird verwendet,
        /// wenn alle Retries ohne sicheren Treffer bleiben.</summary>
        public (int Year, string? Genre)? WeakMusicBrainz { get; set; }
        /// <summary>
        /// Last non-null genre reported by MusicBrainz in FindYearAsync, kept even when that result
        /// had no year, so the Wikidata fallback and the genre-only ending can still use it.
        /// </summary>
        public string? MbGenre { get; set; }

        /// <summary>Jahreskandidaten, die nicht geschrieben werden, sondern im Dialog als Vorschläge erscheinen.</summary>
        public List<YearSuggestion> Suggestions { get; } = new();
    }

    /// <summary>
    /// The service clients are created once with the object, so all files looked up through this
    /// instance share them.
    /// </summary>
    private readonly MusicBrainzService _musicBrainz = new();
    private readonly LastFmService _lastFm = new();
    private readonly DiscogsService _discogs = new();
    private readonly SpotifyService _spotify = new();
    private readonly WikidataService _wikidata = new();

    /// <summary>Ohne Interpret widersprüchliche Treffer mit mehr als 3 Jahren Abstand → Konflikt statt Schreiben.</summary>
    private const int ArtistlessConflictYears = 3;

    /// <summary>
    /// Looks up one file: the cascade, then without an artist the cross-check, then for a remix
    /// title the original's year according to RemixYearMode. A null Year means nothing was found;
    /// the Suggestions then hold the conflicting candidates.
    /// </summary>
    public async Task<LookupResult> LookupYearAsync(MusicFile file, AppSettings settings)
    {
        var ai = MakeAiService(settings);
        var ctx = new LookupContext
        {
            File = file,
            Settings = settings,
            Ai = ai,
            AiAvailable = await ai.IsAvailableAsync(),
            Artist = file.Artist.Trim(),
            Album = file.Album.Trim(),
        };
        var title = file.Title.Trim();

        var core = await LookupYearCoreAsync(title, ctx);
        if (ctx.Artist.Length == 0 && core.Year is not null && core.Source != "tag")
            core = await CrossCheckWithoutArtistAsync(title, core, ctx);

        var year = core.Year;
        int? originalYear = null;
        if (year is { } found && settings.RemixYearMode != RemixYearMode.RemixYear
            && TitleCleaner.RemixBaseTitle(title) is { } baseTitle)
        {
            var originals = await LookupOriginalYearsAsync(baseTitle, ctx.Artist, ctx.Album, settings, ctx.FileName);
            if (originals.Count > 0 && originals.Min(o => o.Year) is var original && original < found)
            {
                DebugLogger.Shared.Log($"REMIX: Original {original} statt {found} ({settings.RemixYearMode}) | {ctx.FileName}", DebugLogger.Level.Api);
                if (settings.RemixYearMode == RemixYearMode.OriginalYear) year = original;
                else originalYear = original;
            }
        }

        return new LookupResult(year, originalYear, core.Genre, core.Source ?? "", ctx.Suggestions);
    }

    /// <summary>
    /// Walks the cascade and returns at the first confirmed year; the Source string names the step
    /// that produced it ("tag", "mashup", "musicbrainz", "spotify", "wikidata", "ai"), and a null
    /// Source goes with a null year.
    /// </summary>
    private async Task<CoreResult> LookupYearCoreAsync(string title, LookupContext ctx)
    {
        var settings = ctx.Settings;
        var file = ctx.File;
        var artist = ctx.Artist;

        // 1. TAG-Jahr direkt nutzen, sofern plausibel.

        if (settings.UseExistingYearTag && file.Year is { } existingYear && DecadeCalculator.IsPlausibleYear(existingYear))
        {
            DebugLogger.Shared.Log($"TAG-JAHR: {existingYear} → {file.FileName}", DebugLogger.Level.Api);
            // The tag year is returned unchanged; only the genre is still looked up, via the chain
            // that has no MusicBrainz genre to start from.
            var tagGenre = await LookupGenreOnlyAsync(title, artist, ctx);
            return new CoreResult(existingYear, tagGenre, "tag");
        }
        // A tag year that is present but not plausible is only logged; the search continues
        // exactly as if the file had no year tag.
        if (settings.UseExistingYearTag && file.Year is { } rejected)
            DebugLogger.Shared.Log($"TAG-JAHR {rejected} nicht plausibel, suche weiter: {file.FileName}", DebugLogger.Level.Api);

        // Set when a mashup cannot be resolved: the full-title search, retries, Wikidata and AI
        // are then all skipped and only the final genre step runs.
        var skipStandardSearch = false;

        // 2. Mashup — die Teile einzeln suchen; scheitert das, entfällt die Standardsuche.
        if (!string.IsNullOrEmpty(artist) && TitleCleaner.MashupParts(title) is { } mashupParts)
        {
            DebugLogger.Shared.Log($"MASHUP erkannt: {string.Join(" | ", mashupParts)} | {file.FileName}", DebugLogger.Level.Api);
            // Mashup handling needs a non-empty artist, because the parts are matched against
            // artist groups taken from it.
            var mashupResult = await LookupMashupAsync(mashupParts, artist, ctx);
            if (mashupResult is { } m)
                return new CoreResult(m.Year, m.Genre, "mashup");
            skipStandardSearch = true;
        }

        // Keeps the AI's genre when the AI gives no usable year, so the final genre step can still
        // fall back to it.
        string? aiGenre = null;

        // 3. Retries mit bereinigten Titelvarianten.
        var candidates = skipStandardSearch ? new List<string>() : BuildRetryCandidates(title, artist);

        if (!skipStandardSearch)
        {
            // Der Volltitel wird nur gesucht, wenn es keine bereinigten Varianten gibt oder der Titel ein Remix ist.
            var isRemix = TitleCleaner.RemixBaseTitle(title) is not null;
            // With at least one cleaned variant and no remix base title, the search starts at the
            // variants; the full title is queried only when there are no variants or
            // RemixBaseTitle finds a base title.
            if (candidates.Count > 0 && !isRemix)
            {
                DebugLogger.Shared.Log(
                    $"Volltitel-Suche übersprungen | {file.FileName}",
                    DebugLogger.Level.Api);
            }
            else if (await FindYearAsync(title, ctx, "") is { } hit)
            {
                // The full title, not a cleaned variant, is passed on so Wikidata and the genre
                // sources see the same string that matched.
                return await FinishHitAsync(hit, title, ctx);
            }

            // Variants are tried in the order BuildRetryCandidates produced them; the first one
            // with a strong MusicBrainz or Spotify year wins and is refined under its own string.
            foreach (var candidate in candidates)
            {
                DebugLogger.Shared.Log(
                    $"RETRY mit bereinigtem Titel '{candidate}' (original: '{file.Title}')",
                    DebugLogger.Level.Api);
                if (await FindYearAsync(candidate, ctx, " (retry)") is { } hit)
                    return await FinishHitAsync(hit, candidate, ctx);
            }

            // 4. Fallbacks
            if (ctx.WeakMusicBrainz is { } weak)
            {
                // Reached only when no title gave a strong year; the first weak MusicBrainz year
                // recorded during those searches is used without Wikidata refinement.
                DebugLogger.Shared.Log(
                    $"MB: unsicherer Treffer {weak.Year} wird mangels Alternative verwendet | {file.FileName}",
                    DebugLogger.Level.Api);
                var weakGenre = await ResolveGenreAsync(weak.Genre, title, ctx);
                return new CoreResult(weak.Year, weakGenre, "musicbrainz");
            }

            if (settings.UseWikidata && artist.Length > 0)
            {
                // Wikidata is queried with the last retry variant, or the full title when there
                // are none, and needs a non-empty artist.
                var queryTitle = candidates.Count > 0 ? candidates[^1] : title;
                if (await _wikidata.LookupYearAsync(queryTitle, artist) is { } wdYear)
                {
                    DebugLogger.Shared.Log($"Wikidata (Rückfall): Jahr {wdYear} | {file.FileName}", DebugLogger.Level.Api);
                    // No genre came from Wikidata itself, so the genre comes from MbGenre or,
                    // failing that, the genre chain.
                    var wdGenre = await ResolveGenreAsync(ctx.MbGenre, title, ctx);
                    return new CoreResult(wdYear, wdGenre, "wikidata");
                }
            }

            // 5. KI — bei aktivierter Bestätigungspflicht nur mit passendem Datei-Tag schreiben.
            if (ctx.AiAvailable)
            {
                // The AI gets the same query title as the Wikidata fallback, plus MbGenre as the
                // genre to use when it returns none.
                var aiQueryTitle = candidates.Count > 0 ? candidates[^1] : title;
                var sw = Stopwatch.StartNew();
                var aiResult = await LookupViaAiAsync(aiQueryTitle, artist, ctx.Album, ctx.FileName, settings, ctx.Ai, ctx.MbGenre);
                sw.Stop();
                aiGenre = aiResult.Genre;

                if (aiResult.Year is { } year)
                {
                    var providerName = settings.SelectedProvider.DisplayName();
                    // Without the confirmation setting, any AI year is written directly.
                    if (!settings.AiYearNeedsConfirmation)
                    {
                        DebugLogger.Shared.Log($"KI ({providerName}): {sw.ElapsedMilliseconds}ms → Jahr {year}, Genre: {aiResult.Genre ?? "–"} | {file.FileName}", DebugLogger.Level.Api);
                        return new CoreResult(year, aiResult.Genre, "ai");
                    }
                    // Nur mit passendem Datei-Tag bestätigt schreiben, sonst bloß als Vorschlag anbieten.
                    if (file.Year is { } fileYear && DecadeCalculator.IsPlausibleYear(fileYear) && Math.Abs(fileYear - year) <= 1)
                    {
                        // Example: AI says 1998 and the file tag holds 1997, |1997 − 1998| = 1 ≤
                        // 1, so 1998 is written; a tag of 1995 differs by 3 and 1998 becomes only
                        // a suggestion. A plausible tag only reaches this check when
                        // UseExistingYearTag is off, since step 1 would otherwise have returned
                        // it.
                        DebugLogger.Shared.Log($"KI ({providerName}): {sw.ElapsedMilliseconds}ms → Jahr {year} durch Datei-Tag bestätigt | {file.FileName}", DebugLogger.Level.Api);
                        return new CoreResult(year, aiResult.Genre, "ai");
                    }
                    DebugLogger.Shared.Log($"KI-Jahr {year} NICHT bestätigt → nur Vorschlag | {file.FileName}", DebugLogger.Level.Api);
                    // After adding the suggestion, control falls through to the genre-only ending,
                    // so the file gets no year.
                    ctx.Suggestions.Add(new YearSuggestion(year, "KI"));
                }
                else
                {
                    DebugLogger.Shared.Log($"KI ({settings.SelectedProvider.DisplayName()}): {sw.ElapsedMilliseconds}ms → kein Ergebnis | {file.FileName}", DebugLogger.Level.Api);
                }
            }
            else
            {
                // A missing AI provider is only logged; the lookup still ends with the genre-only
                // step.
                DebugLogger.Shared.Log($"KI-Anbieter {settings.SelectedProvider.DisplayName()} nicht verfügbar", DebugLogger.Level.Api);
            }
        }

        // 6. Nur Genre nachschlagen
        var genreTitle = candidates.Count > 0 ? candidates[^1] : title;
        // MbGenre takes precedence over aiGenre, and ResolveGenreAsync runs its own chain when
        // both are null. After a failed mashup the candidate list is empty, so the full title is
        // used here.
        var finalGenre = await ResolveGenreAsync(ctx.MbGenre ?? aiGenre, genreTitle, ctx);
        return new CoreResult(null, finalGenre, null);
    }

    /// <summary>
    /// Retry-Kandidaten in fester Reihenfolge, ohne Duplikate und ohne den Volltitel selbst —
    /// ein Retry mit exakt dem Ausgangstitel ergibt zwangsläufig dieselbe Antwort.
    /// </summary>
    private static List<string> BuildRetryCandidates(string title, string artist)
    {
        // Collected in insertion order; the caller tries them in this order.
        var list = new List<string>();

        // Trims each variant, then drops blanks, the unchanged full title and case-insensitive
        // duplicates, so the first source of a string keeps its position; the comparison with the
        // full title is case-sensitive, the duplicate check is not.
        void Add(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return;
            candidate = candidate.Trim();
            if (candidate == title.Trim()) return;
            if (list.Contains(candidate, StringComparer.OrdinalIgnoreCase)) return;
            list.Add(candidate);
        }

        // Order: cleaned title, title with all suffix blocks stripped, raw title with the part
        // suffix stripped, then the cleaned title with the part suffix stripped.
        var cleanTitle = TitleCleaner.CleanTitle(title);
        Add(cleanTitle);
        Add(TitleCleaner.StripAllSuffixBlocks(title));
        Add(TitleCleaner.StripPartSuffix(title));
        if (cleanTitle is not null) Add(TitleCleaner.StripPartSuffix(cleanTitle));

        // Ohne Interpret: Kandidaten verwerfen, die nur aus dem Titelkopf vor „ - " bestehen
        // (dieser Teil ist vermutlich der Interpret und kein Titel).
        if (artist.Length == 0)
        {
            // Example: with no artist and the title "Alpha - Beta", any candidate whose compacted
            // form equals the compacted "Alpha" is removed, while "Beta" stays; a separator at
            // index 0 is ignored.
            var sepIdx = title.IndexOf(" - ", StringComparison.Ordinal);
            if (sepIdx > 0)
            {
                var before = ArtistParser.CompactForMatching(title[..sepIdx]);
                list.RemoveAll(c => ArtistParser.CompactForMatching(c) == before);
            }
        }

        return list;
    }

    /// <summary>
    /// Queries MusicBrainz and then Spotify for one title string and returns the first strong year;
    /// the tag only marks log lines. As side effects it updates ctx.MbGenre and may record
    /// ctx.WeakMusicBrainz.
    /// </summary>
    private async Task<Hit?> FindYearAsync(string title, LookupContext ctx, string tag)
    {
        var settings = ctx.Settings;
        var artist = ctx.Artist;

        if (settings.UseMusicBrainz)
        {
            var sw = Stopwatch.StartNew();
            var mbResult = await TryMusicBrainzAsync(title, artist, ctx.Album);
            sw.Stop();
            if (mbResult is { } mb)
            {
                // Any later MusicBrainz result with a genre overwrites this, even one without a
                // year.
                if (mb.Genre is not null) ctx.MbGenre = mb.Genre;
                if (mb.Year is { } year)
                {
                    if (!mb.Weak)
                    {
                        DebugLogger.Shared.Log($"MB{tag}: {sw.ElapsedMilliseconds}ms → Jahr {year}, Genre: {mb.Genre ?? "–"} | {ctx.FileName}", DebugLogger.Level.Api);
                        return new Hit(year, mb.Genre, "musicbrainz");
                    }
                    // Unsicherer Fallback (Signatur-Interpret weicht vom Schreibfeld ab): nicht sofort
                    // verwenden — erst Spotify fragen, das den passenden Interpreten meist exakt trifft.
                    DebugLogger.Shared.Log($"MB{tag}: {sw.ElapsedMilliseconds}ms → Jahr {year} UNSICHER (nur 1 von mehreren Interpreten passt) | {ctx.FileName}", DebugLogger.Level.Api);
                    // With Spotify switched off the weak hit is returned here as a normal hit and
                    // so goes through Wikidata refinement like a strong one.
                    if (!settings.UseSpotify)
                    {
                        // Ohne Spotify gibt es keine Alternative: den unsicheren Treffer direkt verwenden.
                        return new Hit(year, mb.Genre, "musicbrainz");
                    }
                    // ??= keeps the first weak hit across the full-title search and all retries;
                    // if Spotify then also finds nothing, null is returned and the next variant is
                    // tried.
                    ctx.WeakMusicBrainz ??= (year, mb.Genre);
                }
                else
                {
                    DebugLogger.Shared.Log($"MB{tag}: {sw.ElapsedMilliseconds}ms → kein Jahr, Genre: {mb.Genre ?? "–"} | {ctx.FileName}", DebugLogger.Level.Api);
                }
            }
            else
            {
                DebugLogger.Shared.Log($"MB{tag}: {sw.ElapsedMilliseconds}ms → kein Ergebnis | {ctx.FileName}", DebugLogger.Level.Api);
            }
        }

        if (settings.UseSpotify)
        {
            var sw = Stopwatch.StartNew();
            var spotifyResult = await _spotify.LookupInfoAsync(title, artist, settings.SpotifyClientId, settings.SpotifyClientSecret);
            sw.Stop();
            if (spotifyResult is { } sp)
            {
                if (sp.Year is { } year)
                {
                    DebugLogger.Shared.Log($"Spotify{tag}: {sw.ElapsedMilliseconds}ms → Jahr {year}, Genre: {sp.Genre ?? "–"} | {ctx.FileName}", DebugLogger.Level.Api);
                    return new Hit(year, sp.Genre, "spotify");
                }
            }
            // Also logged when Spotify answered but without a year.
            DebugLogger.Shared.Log($"Spotify{tag}: {sw.ElapsedMilliseconds}ms → kein Jahr | {ctx.FileName}", DebugLogger.Level.Api);
        }

        return null;
    }

    /// <summary>
    /// Refines the year with Wikidata, then picks the genre. A Spotify hit keeps its own genre, and
    /// only without one runs the genre chain with no MusicBrainz genre passed in; a MusicBrainz
    /// hit's genre is handed to ResolveGenreAsync as the preferred value.
    /// </summary>
    private async Task<CoreResult> FinishHitAsync(Hit hit, string title, LookupContext ctx)
    {
        var year = await RefineWithWikidataAsync(hit.Year, title, ctx.Artist, hit.Source, ctx);
        var genre = hit.Source == "spotify"
            ? hit.Genre ?? await ResolveGenreAsync(null, title, ctx)
            : await ResolveGenreAsync(hit.Genre, title, ctx);
        return new CoreResult(year, genre, hit.Source);
    }

    /// <summary>
    /// A year from one source, not yet refined by Wikidata.
    /// </summary>
    private readonly record struct Hit(int Year, string? Genre, string Source);

    /// <summary>
    /// Year null means nothing is written; Genre may still be set in that case.
    /// </summary>
    private sealed record CoreResult(int? Year, string? Genre, string? Source);

    /// <summary>
    /// Verfeinert ein Jahr mit Wikidata: ein früheres Wikidata-Jahr wird übernommen. Liegt Wikidata bei
    /// einem MusicBrainz-Treffer mehr als drei Jahre darüber, wird es nur genommen, wenn Spotify den
    /// Wikidata-Wert (±2) bestätigt; sonst bleibt das MusicBrainz-Jahr.
    /// </summary>
    private async Task<int> RefineWithWikidataAsync(int year, string title, string artist, string source, LookupContext ctx)
    {
        // Skipped entirely without an artist, since Wikidata is always asked with title and
        // artist.
        var settings = ctx.Settings;
        if (!settings.UseWikidata || artist.Length == 0) return year;
        var wdYear = await _wikidata.LookupYearAsync(title, artist);
        if (wdYear is not { } wd) return year;

        // A Wikidata year equal to or above the hit keeps the hit, except in the MusicBrainz case
        // below; for a Spotify hit Wikidata can therefore only lower the year.
        var takeWikidata = false;
        // Example: hit 2005, Wikidata 1998, so 1998 is taken whatever the hit's source.
        if (wd < year)
        {
            // Früheres Jahr bei Wikidata → Ur-Release.
            DebugLogger.Shared.Log($"Wikidata: früheres Jahr {wd} statt {year} | {ctx.FileName}", DebugLogger.Level.Api);
            takeWikidata = true;
        }
        else if (source == "musicbrainz" && wd - year > 3 && settings.UseSpotify)
        {
            // Wikidata liegt erheblich über MB — nur übernehmen, wenn Spotify diesen Wert (maximal ±2) bestätigt.
            var sp = await _spotify.LookupInfoAsync(title, artist, settings.SpotifyClientId, settings.SpotifyClientSecret);
            // Example: MusicBrainz 1995, Wikidata 2001 (6 above), Spotify 2000 gives |2000 − 2001|
            // = 1 ≤ 2, so 2001 is taken; Spotify 1996 keeps 1995. Wikidata only 1 to 3 above
            // MusicBrainz never asks Spotify.
            takeWikidata = sp?.Year is { } sy && Math.Abs(sy - wd) <= 2;
            DebugLogger.Shared.Log(
                takeWikidata
                    ? $"Wikidata: Jahr {wd} statt MB {year} (Spotify {sp?.Year} bestätigt) | {ctx.FileName}"
                    : $"Wikidata {wd} weicht von MB {year} ab, Spotify bestätigt nicht → MB bleibt | {ctx.FileName}",
                DebugLogger.Level.Api);
        }

        return takeWikidata ? wd : year;
    }

    /// <summary>
    /// Mashup-Titel: Jeder Teil wird einzeln aufgelöst (MB → Spotify → Wikidata), dann nach
    /// <c>MashupYearMode</c> (standard <b>Neuester</b>) verrechnet. Fehlt ein Teil, gibt es KEIN
    /// Jahr; gefundene Teil-Jahre erscheinen nur als Vorschläge.
    /// Die Anfragen je Teil laufen nacheinander.
    /// </summary>
    private async Task<(int Year, string? Genre)?> LookupMashupAsync(List<string> parts, string artist, LookupContext ctx)
    {
        // Returns null both when the mode is Off and when any part stays unresolved; the caller
        // then skips the standard search.
        var settings = ctx.Settings;
        if (settings.MashupYearMode == MashupYearMode.Off)
        {
            DebugLogger.Shared.Log($"MASHUP: Modus Aus – nicht aufgelöst | {ctx.FileName}", DebugLogger.Level.Api);
            return null;
        }

        // Je Teil zuerst die zugehörige Interpretengruppe, dann die übrigen Gruppen
        // (höchstens drei Kandidaten); ohne strikte Zuordnung alle Gruppen des Interpreten.
        var strictGroups = TitleCleaner.MashupArtistGroups(artist, parts.Count);
        // Used only when there is no strict per-part assignment.
        var anyGroups    = strictGroups ?? SplitArtistGroups(artist);

        // Indexed like parts; firstGenre comes from the lowest-indexed part that produced one.
        var years = new int?[parts.Count];
        string? firstGenre = null;

            // Parts and their candidate groups are searched one request at a time.
            for (var i = 0; i < parts.Count; i++)
            {
                var candidates = new List<string>();
                if (strictGroups is not null)
                {
                    candidates.Add(strictGroups[i]);
                    // Example: three parts and groups [A, B, C] give part index 1 the order B, A,
                    // C; Take(3) below caps the list at three groups.
                    candidates.AddRange(strictGroups.Where((_, idx) => idx != i));
                }
                else
                {
                    candidates.AddRange(anyGroups);
                }
                candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
                // Covers the case of no candidate group at all; the whole artist string is then
                // searched.
                if (candidates.Count == 0) candidates.Add(artist);

                foreach (var candidate in candidates)
                {
                    int? year = null;
                    string? genre = null;

                    if (settings.UseMusicBrainz)
                    {
                        // The single group is searched while the full mashup artist is passed as
                        // validateAgainst.
                        var mb = await TryMusicBrainzAsync(parts[i], candidate, ctx.Album, validateAgainst: artist);
                        if (mb is { Year: { } y }) { year = y; genre = mb.Value.Genre; }
                    }
                    if (year is null && settings.UseSpotify)
                    {
                        var sp = await _spotify.LookupInfoAsync(parts[i], candidate, settings.SpotifyClientId, settings.SpotifyClientSecret);
                        if (sp is { Year: { } y }) { year = y; genre = sp.Value.Genre; }
                    }
                    if (settings.UseWikidata)
                    {
                        // Wikidata replaces the year only when it is earlier or when nothing was
                        // found; its own genre is not collected, so a Wikidata-only part leaves
                        // genre null.
                        if (await _wikidata.LookupYearAsync(parts[i], candidate) is { } wd && (year is null || wd < year))
                        {
                            DebugLogger.Shared.Log($"MASHUP: Wikidata {wd} für '{parts[i]}' (vorher {year?.ToString() ?? "–"}) | {ctx.FileName}", DebugLogger.Level.Api);
                            year = wd;
                        }
                    }

                    if (year is { } found)
                    {
                        DebugLogger.Shared.Log($"MASHUP: '{parts[i]}' → {found} | {ctx.FileName}", DebugLogger.Level.Api);
                        years[i] = found;
                        firstGenre ??= genre;
                        // Stops trying further groups for this part once a year is found.
                        break;
                    }
                    genre = null;
                }
        }

        var foundYears = years.Where(y => y.HasValue).Select(y => y!.Value).ToList();
        // A year is produced only when every part resolved; the counts differ as soon as one slot
        // in years is null.
        if (foundYears.Count == parts.Count)
        {
            // Example: parts resolved to 2004 and 1999 give Older 1999, First 2004 (years[0]), and
            // every other mode the newest year, 2004.
            var chosen = settings.MashupYearMode switch
            {
                MashupYearMode.Older => foundYears.Min(),
                MashupYearMode.First => years[0]!.Value,
                _                    => foundYears.Max()
            };
            DebugLogger.Shared.Log($"MASHUP: Jahre [{string.Join(", ", foundYears)}] → {chosen} ({settings.MashupYearMode.ToString().ToLowerInvariant()}) | {ctx.FileName}", DebugLogger.Level.Api);
            // The genre chain is asked with the first part's title when no part supplied a genre.
            var chosenGenre = await ResolveGenreAsync(firstGenre, parts[0], ctx);
            return (chosen, chosenGenre);
        }

        // Partial results become one suggestion per found part, labelled with that part's title.
        for (var i = 0; i < parts.Count; i++)
        {
            if (years[i] is { } part)
                // Teil-Treffer nur als Einzel-Vorschlag im Dialog, nie schreiben — er ist richtig, aber ohne die Gegenstücke unvollständig.
                ctx.Suggestions.Add(new YearSuggestion(part, $"{parts[i]} · Mashup"));
            else
                DebugLogger.Shared.Log($"MASHUP: '{parts[i]}' nicht gefunden – Teil-Treffer werden nicht geschrieben, nur als Vorschlag | {ctx.FileName}", DebugLogger.Level.Api);
        }

        return null;
    }

    /// <summary>Den Interpreten-Teil eines Mashups sinnvoll in Gruppen aufteilen.</summary>
    private static List<string> SplitArtistGroups(string artist)
    {
        // Example: "A vs. B x C + D" splits into [A, B, C, D]; a separator needs whitespace on
        // both sides, so "AxB" stays one group.
        var groups = Regex.Split(artist.Trim(), @"\s+(?:vs\.?|x|\+)\s+", RegexOptions.IgnoreCase)
            .Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        // Falls back to the untouched artist if splitting leaves no non-empty group.
        return groups.Count > 0 ? groups : new List<string> { artist };
    }

    /// <summary>
    /// Gegenprüfung ohne Interpret: MusicBrainz und Spotify werden mit dem bereinigten Titel ohne
    /// Interpret befragt. Liegen die gefundenen Jahre mehr als drei Jahre auseinander, wird NICHT
    /// geschrieben; die Kandidaten erscheinen im Dialog.
    /// </summary>
    private async Task<CoreResult> CrossCheckWithoutArtistAsync(string title, CoreResult primary, LookupContext ctx)
    {
        // Builds its check title from the remix base title, else the cleaned title, else the raw
        // title.
        var settings = ctx.Settings;
        var checkTitle = TitleCleaner.RemixBaseTitle(title) ?? TitleCleaner.CleanTitle(title) ?? title;
        var years = new List<(string Source, int Year)>();
        // The primary year joins the comparison under its display label.
        if (primary.Year is { } primaryYear)
            years.Add((SourceLabel(primary.Source), primaryYear));

        // Both services are asked with an empty artist, so the comparison depends on the title
        // alone.
        if (settings.UseMusicBrainz && await TryMusicBrainzAsync(checkTitle, "", ctx.Album) is { Year: { } mb })
            years.Add(("MusicBrainz", mb));
        if (settings.UseSpotify && await _spotify.LookupInfoAsync(checkTitle, "", settings.SpotifyClientId, settings.SpotifyClientSecret) is { Year: { } sp })
            years.Add(("Spotify", sp));

        // With fewer than two years there is nothing to compare and the primary result stands.
        if (years.Count < 2) return primary;
        var min = years.Min(x => x.Year);
        var max = years.Max(x => x.Year);
        // Example: primary 2010, MusicBrainz 2009, Spotify 2014 spread 5 > 3, which is a conflict;
        // with Spotify 2012 the spread is 3 and the primary result is kept.
        if (max - min <= ArtistlessConflictYears) return primary;

        DebugLogger.Shared.Log(
            $"Ohne Interpret widersprüchlich: Jahre [{string.Join(", ", years.Select(x => x.Year))}] → nicht schreiben | {ctx.FileName}",
            DebugLogger.Level.Api);
        foreach (var (source, year) in years)
            ctx.Suggestions.Add(new YearSuggestion(year, source));
        // Every collected year, the primary one included, becomes a suggestion; the year is
        // dropped while the primary genre is kept.
        return new CoreResult(null, primary.Genre, null);
    }

    /// <summary>
    /// Any source not listed, including null, "tag" and "mashup", is labelled MusicBrainz.
    /// </summary>
    private static string SourceLabel(string? source) => source switch
    {
        "musicbrainz" => "MusicBrainz",
        "spotify"     => "Spotify",
        "wikidata"    => "Wikidata",
        "ai"          => "KI",
        _             => "MusicBrainz"
    };

    /// <summary>
    /// Sucht parallel bei MusicBrainz und Spotify nach dem Erscheinungsjahr des Originals und liefert
    /// alle Treffer; bei mehreren Treffern wird das Minimum protokolliert.
    /// </summary>
    private async Task<List<(string Source, int Year)>> LookupOriginalYearsAsync(string baseTitle, string artist, string album, AppSettings settings, string filename)
    {
        // Both queries are started before either is awaited, so they run concurrently; a
        // switched-off service yields a completed null task.
        var mbTask = settings.UseMusicBrainz
            ? LookupMbYearAsync(baseTitle, artist, album, filename)
            : Task.FromResult<int?>(null);
        var spotifyTask = settings.UseSpotify
            ? LookupSpotifyYearAsync(baseTitle, artist, settings, filename)
            : Task.FromResult<int?>(null);

        await Task.WhenAll(mbTask, spotifyTask);

        var results = new List<(string Source, int Year)>();
        if (mbTask.Result is { } mb)       results.Add(("MusicBrainz", mb));
        if (spotifyTask.Result is { } sp)  results.Add(("Spotify", sp));

        // The minimum is only logged; the caller receives every year and chooses itself.
        if (results.Count > 1)
            DebugLogger.Shared.Log($"Original-Lookup Minimum: {results.Min(r => r.Year)} aus [{string.Join(", ", results.Select(r => r.Year))}] | {filename}", DebugLogger.Level.Api);

        return results;
    }

    private async Task<int?> LookupMbYearAsync(string title, string artist, string album, string filename)
    {
        var sw = Stopwatch.StartNew();
        // TryMusicBrainzAsync catches request exceptions, so a MusicBrainz failure arrives here as
        // a null year.
        var year = (await TryMusicBrainzAsync(title, artist, album))?.Year;
        sw.Stop();
        if (year is { } y)
            DebugLogger.Shared.Log($"Original-Lookup (MB): {sw.ElapsedMilliseconds}ms → {y} für '{title}' | {filename}", DebugLogger.Level.Api);
        return year;
    }

    private async Task<int?> LookupSpotifyYearAsync(string title, string artist, AppSettings settings, string filename)
    {
        var sw = Stopwatch.StartNew();
        var info = await _spotify.LookupInfoAsync(title, artist, settings.SpotifyClientId, settings.SpotifyClientSecret);
        var year = info?.Year;
        sw.Stop();
        if (year is { } y)
            DebugLogger.Shared.Log($"Original-Lookup (Spotify): {sw.ElapsedMilliseconds}ms → {y} für '{title}' | {filename}", DebugLogger.Level.Api);
        return year;
    }

    /// <summary>
    /// Returns the passed genre unless genre lookup is off; otherwise asks Discogs, Spotify,
    /// Last.fm and the AI in that order and returns the first non-null answer.
    /// </summary>
    private async Task<string?> ResolveGenreAsync(string? mbGenre, string title, LookupContext ctx)
    {
        var settings = ctx.Settings;
        var artist = ctx.Artist;
        var filename = ctx.FileName;

        // Genre-Vergabe per Schalter abschaltbar.
        if (!settings.EnableGenreLookup) return null;
        // A supplied genre skips every online genre request.
        if (mbGenre is not null) return mbGenre;

        if (settings.UseDiscogs)
        {
            var sw = Stopwatch.StartNew();
            var g = await _discogs.LookupGenreAsync(title, artist);
            sw.Stop();
            if (g is not null) { DebugLogger.Shared.Log($"Discogs Genre: {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api); return g; }
            else DebugLogger.Shared.Log($"Discogs Genre: {sw.ElapsedMilliseconds}ms → kein Ergebnis | {filename}", DebugLogger.Level.Api);
        }

        if (settings.UseSpotify)
        {
            var sw = Stopwatch.StartNew();
            var info = await _spotify.LookupInfoAsync(title, artist, settings.SpotifyClientId, settings.SpotifyClientSecret);
            sw.Stop();
            var g = info?.Genre;
            if (g is not null)
            {
                DebugLogger.Shared.Log($"Spotify Genre: {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api);
                return g;
            }
        }

        // Last.fm is used only with a non-empty API key.
        if (settings.UseLastFm && settings.LastFmApiKey is { Length: > 0 } lastFmKey)
        {
            var sw = Stopwatch.StartNew();
            var g = await _lastFm.LookupGenreAsync(title, artist, lastFmKey);
            sw.Stop();
            if (g is not null) { DebugLogger.Shared.Log($"Last.fm Genre: {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api); return g; }
        }

        // The AI is the last step, so its answer is returned even when it is null.
        if (ctx.AiAvailable)
            return await SafeLookupGenreAsync(ctx.Ai, title, artist, ctx.Album, filename);

        return null;
    }

    /// <summary>
    /// Same Discogs, Spotify, Last.fm, AI order as ResolveGenreAsync but with no preferred genre;
    /// used on the tag-year path, where no MusicBrainz search has run.
    /// </summary>
    private async Task<string?> LookupGenreOnlyAsync(string title, string artist, LookupContext ctx)
    {
        var settings = ctx.Settings;
        if (!settings.EnableGenreLookup) return null;
        var filename = ctx.FileName;

        if (settings.UseDiscogs)
        {
            var sw = Stopwatch.StartNew();
            var g = await _discogs.LookupGenreAsync(title, artist);
            sw.Stop();
            if (g is not null) { DebugLogger.Shared.Log($"Discogs Genre (tag-year): {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api); return g; }
        }

        if (settings.UseSpotify)
        {
            var sw = Stopwatch.StartNew();
            var info = await _spotify.LookupInfoAsync(title, artist, settings.SpotifyClientId, settings.SpotifyClientSecret);
            sw.Stop();
            var g = info?.Genre;
            if (g is not null) { DebugLogger.Shared.Log($"Spotify Genre (tag-year): {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api); return g; }
        }

        if (settings.UseLastFm && settings.LastFmApiKey is { Length: > 0 } lastFmKey)
        {
            var sw = Stopwatch.StartNew();
            var g = await _lastFm.LookupGenreAsync(title, artist, lastFmKey);
            sw.Stop();
            if (g is not null) { DebugLogger.Shared.Log($"Last.fm Genre (tag-year): {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api); return g; }
        }

        if (ctx.AiAvailable)
        {
            var sw = Stopwatch.StartNew();
            var g = await SafeLookupGenreAsync(ctx.Ai, title, artist, ctx.Album, filename);
            sw.Stop();
            if (g is not null) DebugLogger.Shared.Log($"KI Genre (tag-year): {sw.ElapsedMilliseconds}ms → \"{g}\" | {filename}", DebugLogger.Level.Api);
            return g;
        }

        return null;
    }

    /// <summary>
    /// With genre lookup on, year and genre are asked concurrently and the AI's genre wins over
    /// fallbackGenre; with it off, only the year is asked and fallbackGenre is passed through.
    /// </summary>
    private static async Task<(int? Year, string? Genre)> LookupViaAiAsync(string title, string artist, string album, string filename, AppSettings settings, IAiService aiService, string? fallbackGenre)
    {
        if (settings.EnableGenreLookup)
        {
            var yearTask  = SafeLookupYearAsync(aiService, title, artist, album, filename);
            var genreTask = SafeLookupGenreAsync(aiService, title, artist, album, filename);
            await Task.WhenAll(yearTask, genreTask);
            return (yearTask.Result, genreTask.Result ?? fallbackGenre);
        }
        var year = await SafeLookupYearAsync(aiService, title, artist, album, filename);
        return (year, fallbackGenre);
    }

    /// <summary>
    /// Tries the title with restored contractions first, then the title as given; a variant whose
    /// request throws is skipped.
    /// </summary>
    private async Task<MusicBrainzService.MbResult?> TryMusicBrainzAsync(string title, string artist, string album, string? validateAgainst = null)
    {
        var candidates = new List<string>();
        var restored = TitleCleaner.RestoreContractions(title);
        if (restored is not null) candidates.Add(restored);
        candidates.Add(title);

        // Der erste Treffer mit Jahr gewinnt; sonst wird das erste Ergebnis (z. B. nur mit Genre) zurückgegeben.
        MusicBrainzService.MbResult? best = null;

        foreach (var searchTitle in candidates)
        {
            try
            {
                var result = await _musicBrainz.LookupDetailedAsync(searchTitle, artist, album, validateAgainst);
                // The first variant that yields a year is returned at once.
                if (result.Year is not null) return result;
                if (best is null && result.Genre is not null) best ??= result;
                // best keeps the first result that came back without a year, so a later variant's
                // result never replaces it.
                best ??= result;
            }
            catch (NetworkException)
            {
                // Netzwerkfehler: nächste Variante versuchen.
            }
            catch
            {
                // Andere Fehler dieser Anfrage: nächste Variante.
            }
        }

        // Null only when every variant threw; otherwise the first year-less result, possibly
        // carrying just a genre.
        return best;
    }

    /// <summary>
    /// Any exception from the AI provider is logged at error level and turned into null, so a
    /// failing provider behaves like one with no answer.
    /// </summary>
    private static async Task<int?> SafeLookupYearAsync(IAiService aiService, string title, string artist, string album, string filename)
    {
        try { return await aiService.LookupYearAsync(title, artist, album, filename); }
        catch (Exception ex) { DebugLogger.Shared.Log($"KI Jahr FEHLER: {ex.GetType().Name}: {ex.Message} | {filename}", DebugLogger.Level.Error); return null; }
    }

    /// <summary>
    /// Same error handling as SafeLookupYearAsync, for the genre request.
    /// </summary>
    private static async Task<string?> SafeLookupGenreAsync(IAiService aiService, string title, string artist, string album, string filename)
    {
        try { return await aiService.LookupGenreAsync(title, artist, album, filename); }
        catch (Exception ex) { DebugLogger.Shared.Log($"KI Genre FEHLER: {ex.GetType().Name}: {ex.Message} | {filename}", DebugLogger.Level.Error); return null; }
    }

    /// <summary>
    /// Creates a new service on every call; any provider value not listed gets NoOpAiService.
    /// </summary>
    public IAiService MakeAiService(AppSettings settings) => settings.SelectedProvider switch
    {
        AiProvider.Claude   => new ClaudeAiService(settings),
        AiProvider.OpenAi   => new OpenAiService(settings),
        AiProvider.Ollama   => new OllamaService(settings),
        AiProvider.LmStudio => new LmStudioService(settings),
        AiProvider.Custom   => new OpenAiService(settings),   // OpenAI-compatible custom endpoint
        _                   => new NoOpAiService()
    };
}
