/*
 * Reads an exported library XML with DTD processing prohibited and no resolver, turns each
 * COLLECTION TRACK whose Location resolves to a local file into a MusicFile, and keeps that TRACK
 * element and its TrackID keyed by the same local path. Playlists come from a recursive walk under
 * PLAYLISTS that builds "Parent / Child" paths. Write depends on the LoadResult from Load. It
 * makes a dated backup, edits Year and Genre on the same in-memory elements, serializes the whole
 * document and swaps it in through a temp file, overwriting directly when access is denied.
 */
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.TagIO;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Services;

// Sicherer Reader/Writer für rekordbox-Bibliothekseinträge (XML-Export).
// Härtungen: DTD/XXE deaktiviert, absolute file://-Pfade (Location), Atomic Write +
// Timestamped Backup, defensive Playlist/Node-Parser.
public sealed class RekordboxXmlService
{
    // Ergebnis des Ladens einer rekordbox-XML-Datei. Hält das geparste XDocument, eine
    // Lookup-Map Original-Pfad → TRACK-Element, die gefundenen Audio-Dateien, die TrackIDs
    // je Pfad und die Playlists.
    public sealed class LoadResult
    {
        public required XDocument Document { get; init; }
        public required Dictionary<string, XElement> ElementsByPath { get; init; }
        public required List<MusicFile> MusicFiles { get; init; }
        public required string XmlPath { get; init; }
        public required List<PlaylistInfo> Playlists { get; init; }
        public required Dictionary<string, string> TrackIdByPath { get; init; }
    }

    /// <summary>
    /// Any read or parse failure, including a forbidden DOCTYPE, reaches the caller as
    /// TagReadFailedException carrying only the inner message.
    /// </summary>
    public LoadResult Load(string xmlPath)
    {
        XDocument doc;
        try { doc = LoadXmlSecurely(xmlPath); }
        catch (Exception ex) { throw new TagReadFailedException(xmlPath, ex.Message); }

        var elements     = new Dictionary<string, XElement>();
        var trackIds     = new Dictionary<string, string>();
        var files        = new List<MusicFile>();

        // Direkt von //COLLECTION/TRACK mit Location-Attribut ausgehen (defensiv). Location ist ein
        // absoluter file://-Pfad — ParseFileUrl liefert den lokalen Dateipfad oder null (Fernziel
        // ausgeschlossen).
        foreach (var track in doc.XPathSelectElements("//COLLECTION/TRACK[@Location]"))
        {
            var locationStr = (string?)track.Attribute("Location");
            if (string.IsNullOrEmpty(locationStr)) continue;
            var resolved = ParseFileUrl(locationStr);
            if (resolved is null) continue;

            var name       = (string?)track.Attribute("Name")    ?? "";
            var artist     = (string?)track.Attribute("Artist")  ?? "";
            var album      = (string?)track.Attribute("Album")   ?? "";
            var genre      = (string?)track.Attribute("Genre")   ?? "";
            int? existYear = null;
            // Year "1998" gives 1998, while a missing, non-numeric, "0" or negative Year leaves
            // existYear null.
            if (int.TryParse((string?)track.Attribute("Year"), out var yearVal) && yearVal > 0)
                existYear = yearVal;

            // A track without TrackID is stored with an empty string, so it cannot match any
            // playlist Key.
            var trackId = (string?)track.Attribute("TrackID") ?? "";

            // Duration wird aus der XML nicht übernommen → 0.
            var mf = new MusicFile(resolved, name, artist, album, existYear, genre,
                                   0.0, AudioFormatExtensions.FromPath(resolved));
            mf.IsSelected = false;
            // Two tracks resolving to the same path both land in files, but the dictionaries keep
            // only the later element and TrackID; Write later finds elements by exact,
            // case-sensitive string match on this path.
            elements[resolved] = track;
            trackIds[resolved] = trackId;
            files.Add(mf);
        }

        var playlists = ParsePlaylists(doc);
        return new LoadResult
        {
            Document       = doc,
            ElementsByPath = elements,
            MusicFiles     = files,
            XmlPath        = xmlPath,
            Playlists      = playlists,
            TrackIdByPath  = trackIds,
        };
    }

    // Pro-Update-Struct: Audio-Datei-Pfad, Jahr und optionaler Genre-String.
    public readonly record struct UpdateEntry(string FilePath, int Year, string? GenreString);

    // Rekordbox-Playlist-/Ordner-Knoten.
    public sealed class PlaylistInfo
    {
        public required string Name { get; init; }
        // Vollständiger slash-getrennter Pfad: "Parent / Child"
        public required string FolderPath { get; init; }
        // Key-Attribute der Track-Einträge dieser Playlist.
        public required IReadOnlySet<string> TrackIds { get; init; }
        // Synthetische stabile ID für die Listen-Selektion.
        public Guid Id { get; } = Guid.NewGuid();
    }

    // XXE/DoS-gehärtetes Laden: kein DTD-Processing, kein XmlResolver.
    private static XDocument LoadXmlSecurely(string path)
    {
        // With Prohibit, a document containing a DOCTYPE makes XDocument.Load throw instead of
        // expanding entities.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver   = null,
        };
        // The stream is disposed once XDocument.Load has read everything, so no handle stays open
        // between Load and Write.
        using var fs     = File.OpenRead(path);
        using var reader = XmlReader.Create(fs, settings);
        return XDocument.Load(reader, LoadOptions.None);
    }

    // Location ist ein absoluter file://-URI. Liefert den lokalen Dateipfad oder null, wenn es
    // kein gültiger lokaler file:-URI ist (Fernziel oder fehlerhaft).
    private static string? ParseFileUrl(string locationStr)
    {
        if (!Uri.TryCreate(locationStr, UriKind.Absolute, out var uri)) return null;
        if (!uri.IsFile) return null;
        return uri.LocalPath;
    }

    // Atomic Write + Timestamped Backup.
    public string Write(LoadResult result, IReadOnlyList<UpdateEntry> updates)
    {
        // The backup is copied from disk before any attribute changes, so it holds the file as it
        // was before this write.
        var backupPath = CreateBackup(result.XmlPath);
        foreach (var update in updates)
        {
            // Updates for paths that Load did not keep are skipped without notice. Edits persist
            // in result.Document even if the later write throws, so a second Write builds on them.
            if (!result.ElementsByPath.TryGetValue(update.FilePath, out var element)) continue;
            SetAttr(element, "Year", update.Year.ToString());
            // A null GenreString leaves the existing Genre untouched. Year is always written.
            if (update.GenreString is not null) SetAttr(element, "Genre", update.GenreString);
        }
        byte[] data = SerializeXml(result.Document);
        AtomicWrite(data, result.XmlPath);
        return backupPath;
    }

    // XElement.SetAttributeValue ist die öffentliche Seite der XAttribute-Mutation.
    private static void SetAttr(XElement element, string name, string value)
        => element.SetAttributeValue(name, value);

    private static byte[] SerializeXml(XDocument doc)
    {
        using var ms = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Indent   = true,
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
        };
        // The writer is disposed inside this block so its buffered output is flushed into ms
        // before ToArray copies it.
        using (var writer = XmlWriter.Create(ms, settings))
            doc.Save(writer);
        return ms.ToArray();
    }

    // Backup NEBEN der Original-XML; bei Fehler Fallback in den Dokumente-Ordner (wie CsvService).
    private static string CreateBackup(string xmlPath)
    {
        var dir = Path.GetDirectoryName(xmlPath) ?? "";
        var backupPath = BackupDestination(xmlPath, dir);
        // Only the first Write of a day copies. Later writes that day keep the earlier copy and
        // return its path.
        if (File.Exists(backupPath)) return backupPath;

        try
        {
            File.Copy(xmlPath, backupPath);
            return backupPath;
        }
        catch (Exception ex)
        {
            // Schema-/Schreibhürde muss sichtbar sein (protokolliert, kein Crash).
            DebugLogger.Shared.Log($"XML-Backup neben Original fehlgeschlagen ({backupPath}): {ex.Message} — Fallback nach Dokumente", DebugLogger.Level.Error);
        }

        // An error from this copy reaches Write's caller, so the library is not overwritten when
        // no backup exists. As beside the original, an earlier copy of the day is kept.
        var fallbackDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var fallback    = BackupDestination(xmlPath, fallbackDir);
        if (!File.Exists(fallback)) File.Copy(xmlPath, fallback);
        return fallback;
    }

    private static string BackupDestination(string xmlPath, string directory)
    {
        var baseName  = Path.GetFileNameWithoutExtension(xmlPath);
        // Local date at day resolution, e.g. "library.xml" becomes "library_backup_yyyy-MM-dd.xml"
        // with today's values.
        var dateStamp = DateTime.Now.ToString("yyyy-MM-dd");
        return Path.Combine(directory, $"{baseName}_backup_{dateStamp}.xml");
    }

    // ── PLAYLISTS-Parser (defensiv). ──
    private static List<PlaylistInfo> ParsePlaylists(XDocument doc)
    {
        var result = new List<PlaylistInfo>();
        // Traversal starts at the children of each top-level NODE, so the top node's own name
        // never appears in a FolderPath. Folder "House" holding playlist "Deep" yields "House /
        // Deep".
        foreach (var root in doc.XPathSelectElements("//PLAYLISTS/NODE"))
            foreach (var child in root.Elements("NODE"))
                TraversePlaylistNode(child, "", result);
        return result;
    }

    private static void TraversePlaylistNode(XElement node, string parentPath, List<PlaylistInfo> result)
    {
        var nodeName = (string?)node.Attribute("Name") ?? "";
        // A missing Type counts as "0", a folder: it adds no entry, but its children are still
        // walked.
        var nodeType = (string?)node.Attribute("Type") ?? "0";
        var fullPath = parentPath.Length == 0 ? nodeName : parentPath + " / " + nodeName;

        if (nodeType == "1") // Playlist — Key-Child-Elemente sind der Track-Member-Satz.
        {
            // Every child element carrying a Key counts, and repeated Keys collapse into one set
            // entry.
            var keys = new HashSet<string>(
                node.Elements().Select(c => (string?)c.Attribute("Key"))
                    .Where(k => k != null)!
                    .Select(k => k!));
            result.Add(new PlaylistInfo { Name = nodeName, FolderPath = fullPath, TrackIds = keys });
        }

        // Children are walked for playlists as well as folders, with the path extended by this
        // node's name.
        foreach (var child in node.Elements("NODE"))
            TraversePlaylistNode(child, fullPath, result);
    }

    private static void AtomicWrite(byte[] data, string path)
    {
        var dir = (Path.GetDirectoryName(path)
                   ?? throw new TagWriteFailedException(path, "Cannot determine directory for atomic write"));
        // The temp file sits beside the target so File.Replace stays on one volume. A leading dot
        // and a GUID keep names distinct, e.g. ".rekordbox.xml.tmp-" plus 32 hex digits.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllBytes(tmp, data);
            // Fehlt das Schreibrecht im Zielordner, wird die UnauthorizedAccessException
            // abgefangen, die Temp-Datei aufgeräumt und das Ziel direkt beschrieben.
            File.Replace(tmp, path, null);
        }
        catch (UnauthorizedAccessException)
        {
            TryDeleteTemp(tmp);
            WriteDirectFallback(data, path);
        }
        catch (Exception ex)
        {
            // The temp file is removed before the wrapped TagWriteFailedException propagates.
            TryDeleteTemp(tmp);
            throw new TagWriteFailedException(path, $"Atomic write failed: {ex.Message}");
        }
    }

    private static void WriteDirectFallback(byte[] data, string path)
    {
        try
        {
            // This overwrite is not atomic. The backup made at the start of Write is the only
            // earlier copy.
            File.WriteAllBytes(path, data);
        }
        catch (Exception ex)
        {
            throw new TagWriteFailedException(path, $"Schreiben fehlgeschlagen (kein Zugriff auf Ordner, direktes Schreiben ebenfalls fehlgeschlagen): {ex.Message}");
        }
    }

    // Temp-Cleanup best effort: muss ein misslungenes File.Replace/WriteAllBytes nicht maskieren.
    private static void TryDeleteTemp(string tmpPath)
    {
        // Cleanup errors are swallowed so the caller sees the original write failure, not a delete
        // error.
        try { if (File.Exists(tmpPath)) File.Delete(tmpPath); }
        catch (Exception) { }
    }
}
