/*
 * Reads the genre and year from an ID3v2 tag, and writes a new ID3v2.3 tag carrying the genre and,
 * optionally, the year, title and artist into MP3, AIFF and WAV files. The file extension picks
 * where the tag lives: as a chunk inside an AIFF FORM or WAV RIFF container, or at the very start
 * of the file for every other extension. Reads load the whole file, find the tag's byte range and
 * walk its frames in order, using a two-way size check for v2.4 frames. Writes rebuild the whole
 * file in memory: old frames the write does not replace are copied, the new frames and padding are
 * appended, and the container size field is patched. The bytes then go to a temp file that
 * File.Replace swaps in, with a direct overwrite as the fallback.
 */
using System.IO;
using System.Linq;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.TagIO;

/// <summary>
/// Liest und schreibt ID3v2-Tags (v2.3 und v2.4) direkt in MP3-, AIFF- und WAV-Dateien.
/// Geschrieben wird immer ein ID3v2.3-Tag.
/// </summary>
public sealed class Id3v2Handler
{
    /// <summary>
    /// Liest das TCON-Frame (Encoding-Byte plus Text) und normalisiert den Wert über
    /// <see cref="Id3Genre.Normalize"/>.
    /// </summary>
    public string? ReadGenre(string path)
    {
        try
        {
            // The whole file is loaded, because every locator below works on a byte array.
            var data  = System.IO.File.ReadAllBytes(path);
            var block = FindId3Block(data, path);
            // No tag found in the expected place means no genre, not an error.
            if (block == null) return null;

            var genre = ExtractTcon(Slice(data, block.Value));
            return genre == null ? null : Id3Genre.Normalize(genre);
        }
        catch (TagIoException)
        {
            // Exceptions that are already TagIoException pass through unchanged, so only
            // unexpected failures are wrapped.
            throw;
        }
        catch (Exception ex)
        {
            throw new TagReadFailedException(path, ex.Message);
        }
    }

    /// <summary>
    /// Liest das Veröffentlichungsjahr aus TYER (v2.3) bzw. TDRC (v2.4).
    /// Die Jahreszahl wird über <see cref="DecadeCalculator.ParseYear"/> ermittelt.
    /// </summary>
    public int? ReadYear(string path)
    {
        // Unlike ReadGenre, any exception here reaches the caller unwrapped.
        var data  = System.IO.File.ReadAllBytes(path);
        var block = FindId3Block(data, path);
        if (block == null) return null;

        var id3Data    = Slice(data, block.Value);
        // v2.3 stores the year in TYER and v2.4 in TDRC. Whichever of the two comes first in the
        // tag wins.
        var yearFrames = new HashSet<string> { "TYER", "TDRC" };
        var raw        = ExtractFrameText(yearFrames, id3Data);

        return raw != null ? DecadeCalculator.ParseYear(raw) : null;
    }

    /// <summary>
    /// Schreibt das Genre in das ID3-Tag. Falls <paramref name="year"/> angegeben ist,
    /// wird zusätzlich das TYER-Frame geschrieben,
    /// falls <paramref name="title"/> bzw. <paramref name="artist"/> angegeben sind,
    /// werden TIT2 bzw. TPE1 geschrieben — in beiden Fällen bleiben vorhandene Werte
    /// unangetastet, wenn der Parameter <c>null</c> ist.
    /// <remarks>Schreibt über <see cref="AtomicWrite"/> (Temp-Datei + File.Replace).</remarks>
    /// </summary>
    public void WriteGenre(        string path, string genre, int? year = null, string? title = null, string? artist = null)
    {
        try
        {
            var data = System.IO.File.ReadAllBytes(path);
            // The new file image is built completely in memory before anything touches the disk,
            // so a failure while rebuilding leaves the original file untouched.
            AtomicWrite(RebuildFileWithNewGenre(genre, year, title, artist, data, path), path);
        }
        catch (TagIoException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new TagWriteFailedException(path, ex.Message);
        }
    }

    /// <summary>
    /// Safe-Write: Temp-Datei neben dem Original, dann File.Replace —
    /// der Ziel-Dateiname bleibt immer bestehen. Bei Zugriffs- oder IO-Fehlern wird
    /// die Temp-Datei entfernt und direkt in die Zieldatei geschrieben.
    /// </summary>
    private static void AtomicWrite(byte[] data, string path)
    {
        var dir    = Path.GetDirectoryName(path) ?? throw new TagWriteFailedException(path, "Cannot determine directory for atomic write");
        // The temp file sits in the same folder as the target so that File.Replace can swap the
        // two. The leading dot and the GUID keep its name from clashing with other files or with
        // parallel writes.
        var tmpPath = Path.Combine(dir, $".{Path.GetFileName(path)}.tmp-{Guid.NewGuid():N}");

        try
        {
            System.IO.File.WriteAllBytes(tmpPath, data);
            // Passing null as the backup name means no backup copy of the old file is kept.
            System.IO.File.Replace(tmpPath, path, null);
        }
        catch (UnauthorizedAccessException)
        {
            // Access and IO failures, such as a read-only folder or a locked file, fall back to
            // writing the target directly. That path gives up the swap step.
            TryDeleteTemp(tmpPath);
            WriteDirectFallback(data, path);
        }
        catch (IOException)
        {
            TryDeleteTemp(tmpPath);
            WriteDirectFallback(data, path);
        }
        catch (Exception ex)
        {
            // Any other exception gets no fallback and is reported as a write failure.
            TryDeleteTemp(tmpPath);
            throw new TagWriteFailedException(path, "Atomic write failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Fallback: direktes Schreiben in die vorhandene Datei, wenn Temp-Datei oder
    /// <c>Replace</c> im Ziel-Ordner fehlschlagen.
    /// </summary>
    private static void WriteDirectFallback(byte[] data, string path)
    {
        try
        {
            System.IO.File.WriteAllBytes(path, data);
        }
        catch (Exception fallbackEx)
        {
            throw new TagWriteFailedException(path, "Schreiben fehlgeschlagen (kein Zugriff auf Ordner, direktes Schreiben ebenfalls fehlgeschlagen): " + fallbackEx.Message);
        }
    }

    /// <summary>
    /// Removes a leftover temp file. Failures are swallowed so that they cannot hide the original
    /// error or stop the fallback.
    /// </summary>
    private static void TryDeleteTemp(string tmpPath)
    {
        try { if (System.IO.File.Exists(tmpPath)) System.IO.File.Delete(tmpPath); }
        catch { /* best-effort — eine verbliebene Temp-Datei ist kein Fehlerfall für den Aufrufer */ }
    }

    // MARK: - Normaler vs. Synchsafe-Groeßen-Decoder

    // ID3v2.4 schreibt Frame-Größen als Synchsafe, manche Programme schreiben sie aber
    // als normales Big-Endian. Beide Lesarten werden geprüft: Stimmen sie überein, ist
    // nichts zu entscheiden. Sonst gewinnt Synchsafe, wenn danach ein plausibler
    // nächster Frame (oder Padding bzw. Tag-Ende) folgt, danach Big-Endian unter
    // derselben Bedingung; passt keine, bleibt es bei Synchsafe.
    private static int V24FrameSize(byte[] data, int offset, int tagEnd)
    {
        // Checks whether a frame of the given size would end exactly where something plausible
        // starts: another frame header, padding, or the end of the tag.
        bool EndsOnFrameBoundary(long size)
        {
            // Each frame header is 10 bytes (4 ID, 4 size, 2 flags), so the next header starts at
            // offset + 10 + size.
            var nextFrame = offset + 10 + size;
            // Ein folgender Frame gilt nur dann als Bestätigung, wenn dort Padding
            // oder eine plausible Frame-ID (4 Bytes Uppercase-/Digit-ASCII) steht.
            if (nextFrame > tagEnd) return false;
            // Fewer than 10 bytes left cannot hold another frame header, so landing there is
            // accepted as the tail of the tag.
            if (tagEnd - nextFrame < 10) return true; // weniger als ein Frame Rest -> Padding

            if (data[nextFrame]   == 0x00 && data[nextFrame+1] == 0x00 &&
                data[nextFrame+2] == 0x00 && data[nextFrame+3] == 0x00)
                return true; // Padding bis Tag-Ende


            // Frame IDs are four characters from A–Z or 0–9. Any other byte rules this size
            // reading out.
            for (int k = 0; k < 4; k++)
            {
                byte b = data[nextFrame + k];
                if (!(b is >= 0x30 and <= 0x39) && !(b is >= 0x41 and <= 0x5A))
                    return false; // enthält Nicht-Frame-ID-Bytes -> andere Hypothese
            }

            return true;
        }

        // Hypothese A — strikt korrekte v2.4-Synchsafe-Größe
        var synchHypo = DecodeSynchsafe(data[(offset+4)..(offset+8)]);

        // Kontrollhypothese B — normales Big-Endian
        var beHypo = (long)BigEndianUInt32(data, offset + 4);

        // Worked example: the size bytes 00 00 02 01 read as synchsafe give 2·128 + 1 = 257, and
        // read as big-endian give 2·256 + 1 = 513. The two disagree, so both are tested below.
        // Small sizes under 128 give the same value either way.
        if (synchHypo == beHypo) return synchHypo; // beide einig -> nichts zu entscheiden

        if (EndsOnFrameBoundary(synchHypo))
            return synchHypo;

        // A big-endian value above int.MaxValue cannot be an offset, so it is not tried.
        if (beHypo <= int.MaxValue &&
            EndsOnFrameBoundary(beHypo))
            return (int)beHypo;

        // Keine Hypothese endet plausibel — im Zweifel Synchsafe.
        return synchHypo;
    }

    // MARK: - ID3-Block-Lokalisierung (Format-anwartend)

    private static ByteRange? FindId3Block(byte[] data, string path)
    {
        // The extension is lowercased, so ".AIF", ".aiff" and ".Wav" match. Everything else,
        // including ".mp3", is searched for a tag at offset 0.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "aiff" or "aif" => FindId3ChunkInAiff(data),
            "wav"           => FindId3ChunkInWav(data),
            _               => FindId3AtStart(data)
        };
    }

    /// <summary>
    /// Looks for an ID3v2 header at offset 0. The returned range covers the 10-byte header plus the
    /// size from the header, which includes padding.
    /// </summary>
    private static ByteRange? FindId3AtStart(byte[] data)
    {
        if (data.Length < 10 ||
            data[0] != (byte)'I' || data[1] != (byte)'D' || data[2] != (byte)'3')
            return null;

        // The tag size field sits in bytes 6–9. The spec stores it synchsafe, but both readings
        // are computed because some writers store plain big-endian.
        var synchTagSize = DecodeSynchsafe(data[6..10]);
        var beTagSize    = (int)BigEndianUInt32(data, 6);

        // Erst die strikt korrekte Lesung (beide einig, oder einer passt zur
        // restlichen Datei)
        int tagSize;
        // If the two readings agree, that value is used. Otherwise the first reading whose end
        // lands on a plausible boundary wins. With no clear winner, the synchsafe value is used.
        if (synchTagSize == beTagSize) tagSize = synchTagSize;
        else if (Validate(synchTagSize)) tagSize = synchTagSize;
        else if (Validate(beTagSize))    tagSize = beTagSize;
        else tagSize = synchTagSize; // unentschieden -> synchsafe-Wert

        int blockEnd = 10 + tagSize;
        // A size that runs past the end of the file is treated as no tag.
        if (blockEnd > data.Length) return null;

        return new ByteRange(0, blockEnd);

        // A size is plausible if the tag ends exactly at the end of the file, or if the byte right
        // after it is an MPEG frame sync (0xFF), a 'T' that could start another frame, or zero
        // padding.
        bool Validate(int size)
        {
            int blockEnd = 10 + size;
            // blockEnd <= 0 catches a big-endian size large enough to overflow int.
            if (blockEnd <= 0 || blockEnd > data.Length) return false;
            if (blockEnd == data.Length) return true;
            byte next = data[blockEnd];
            return next == 0xFF      // MP3-Sync-Header
                || next == 0x54      // 'T' -> weiterer ID3v2-Frame
                || next == 0x00;     // Padding
        }
    }

    /// <summary>
    /// Walks the chunks of an AIFF FORM container and returns the payload range of the first ID3
    /// chunk. Both the space-terminated and the NUL-terminated chunk ID are accepted.
    /// </summary>
    private static ByteRange? FindId3ChunkInAiff(byte[] data)
    {
        if (data.Length < 12 || !MatchBytes(data, 0, "FORM"u8.ToArray()))
            return null;

        // Chunks start after the 12-byte FORM header (ID, size, form type).
        var pos = 12;

        while (pos + 8 <= data.Length)
        {
            var chunkId   = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            // AIFF chunk sizes are big-endian and exclude the 8-byte chunk header.
            var chunkSize = (int)BigEndianUInt32(data, pos + 4);
            var dataStart = pos + 8;
            var dataEnd   = dataStart + chunkSize;

            if (chunkId == "ID3 " || chunkId == "ID3\0")
            {
                // A truncated ID3 chunk is reported as missing rather than partly read.
                if (dataEnd > data.Length) return null;
                return new ByteRange(dataStart, dataEnd);
            }

            // Chunks are padded to an even length. A 5-byte chunk, for example, advances pos by 8
            // + 6.
            var paddedSize = chunkSize + (chunkSize % 2);
            pos = dataStart + paddedSize;
        }

        return null;
    }

    /// <summary>
    /// Same chunk walk as for AIFF, but over a RIFF/WAVE container with little-endian chunk sizes.
    /// </summary>
    private static ByteRange? FindId3ChunkInWav(byte[] data)
    {
        if (data.Length < 12 ||
            !MatchBytes(data, 0, "RIFF"u8.ToArray()) ||
            !MatchBytes(data, 8, "WAVE"u8.ToArray()))
            return null;

        var pos = 12;

        while (pos + 8 <= data.Length)
        {
            var chunkId   = System.Text.Encoding.ASCII.GetString(data, pos, 4);
            var chunkSize = (int)LittleEndianUInt32(data, pos + 4);
            var dataStart = pos + 8;
            var dataEnd   = dataStart + chunkSize;

            // The chunk ID is compared case-insensitively, so both "id3 " and "ID3 " match.
            if (chunkId.ToLowerInvariant() == "id3 ")
            {
                if (dataEnd > data.Length) return null;
                return new ByteRange(dataStart, dataEnd);
            }

            var paddedSize = chunkSize + (chunkSize % 2);
            pos = dataStart + paddedSize;
        }

        return null;
    }

    // MARK: - TCON-Lesung

    private static string? ExtractTcon(byte[] id3Data)
    {
        // The input is the tag slice, so it must begin with the "ID3" magic itself. Without it
        // there is no TCON.
        if (id3Data.Length < 10 ||
            id3Data[0] != (byte)'I' || id3Data[1] != (byte)'D' || id3Data[2] != (byte)'3')
            return null;

        var version = id3Data[3];
        var flags   = id3Data[5];

        var pos = 10;

        // Flag bit 0x40 marks an extended header, which is skipped. In v2.4 its synchsafe size
        // counts the size field itself. In v2.3 the size excludes those 4 bytes, hence the + 4.
        if ((flags & 0x40) != 0 && pos + 4 <= id3Data.Length)
        {
            var extSize = version == 4
                ? DecodeSynchsafe(id3Data[pos..(pos + 4)])
                : 4 + (long)BigEndianUInt32(id3Data, pos);
            pos += (int)extSize;
        }

        while (pos + 10 <= id3Data.Length)
        {
            // A zero byte where a frame ID should be means the padding has begun, so there are no
            // more frames.
            if (id3Data[pos] == 0) break; // Padding-Ende

            if (!IsValidFrameId(id3Data, pos)) break; // kein echter Frame mehr — Lauf endet hier

            var frameId      = System.Text.Encoding.ASCII.GetString(id3Data, pos, 4);

            // v2.4 sizes go through the two-reading check. v2.3 sizes are plain big-endian.
            var frameSize = (int)(version == 4
                ? (uint)V24FrameSize(id3Data, pos, id3Data.Length)
                : BigEndianUInt32(id3Data, pos + 4));

            // A uint size above int.MaxValue turns negative when cast to int, and that stops the
            // walk instead of moving backwards.
            if (frameSize < 0) break;

            var dataStart = pos + 10;
            var dataEnd   = dataStart + frameSize;

            if (dataEnd > id3Data.Length) break;

            // The first payload byte is the text encoding. The rest is the text.
            if (frameId == "TCON" && frameSize > 0)
            {
                var encoding = id3Data[dataStart];
                var raw      = id3Data[(dataStart + 1)..dataEnd];
                var text     = DecodeText(raw, encoding);
                // The first TCON frame whose text decodes ends the walk.
                if (text != null) return text;
            }

            // Moving straight to dataEnd relies on the frame size being right. A wrong size lands
            // on a non-ID byte and ends the loop.
            pos = dataEnd;
        }

        return null;
    }

    // MARK: - Generischer Frame-Text-Extractor (für TYER o. ä.)

    /// <summary>
    /// Gibt den Text des ersten Frames zurück, dessen 4-Byte-ID in <paramref name="frameIds"/> steht —
    /// gleiche Lauflogik wie <see cref="ExtractTcon"/>, nur konfigurierbar auf die gewünschten Frame-IDs.
    /// </summary>
    private static string? ExtractFrameText(HashSet<string> frameIds, byte[] id3Data)
    {
        if (id3Data.Length < 10 ||
            id3Data[0] != (byte)'I' || id3Data[1] != (byte)'D' || id3Data[2] != (byte)'3')
            return null;

        var version = id3Data[3];
        var flags   = id3Data[5];
        var pos     = 10;

        if ((flags & 0x40) != 0 && pos + 4 <= id3Data.Length)
        {
            var extSize = version == 4
                ? DecodeSynchsafe(id3Data[pos..(pos + 4)])
                : 4 + (long)BigEndianUInt32(id3Data, pos);
            pos += (int)extSize;
        }

        while (pos + 10 <= id3Data.Length)
        {
            if (id3Data[pos] == 0) break;
            if (!IsValidFrameId(id3Data, pos)) break;

            var frameId = System.Text.Encoding.ASCII.GetString(id3Data, pos, 4);

            var frameSize = (int)(version == 4
                ? (uint)V24FrameSize(id3Data, pos, id3Data.Length)
                : BigEndianUInt32(id3Data, pos + 4));

            if (frameSize < 0) break;

            // dataEnd is the offset just past the frame: the 10-byte header plus the payload.
            var dataEnd = pos + 10 + frameSize;

            if (dataEnd > id3Data.Length) break;

            if (frameIds.Contains(frameId) && frameSize > 0)
            {
                // The encoding byte is the first byte after the 10-byte header, and the text runs
                // from there up to dataEnd.
                var encoding = id3Data[pos + 10];
                return DecodeText(id3Data[(pos + 11)..dataEnd], encoding);
            }

            pos = dataEnd;
        }

        return null;
    }

    // MARK: - ID3-Tag-Aufbau / Rebuild

    private static byte[] RebuildFileWithNewGenre(string genre, int? year, string? title, string? artist, byte[] originalData, string path)
    {
        // Same extension rules as FindId3Block, so a write goes where a later read will look.
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "aiff" or "aif" => RebuildAiff(genre, year, title, artist, originalData, path),
            "wav"           => RebuildWav(genre, year, title, artist, originalData, path),
            _               => RebuildMp3(genre, year, title, artist, originalData)
        };
    }

    /// <summary>
    /// The new tag replaces the old ID3v2 block in front of the audio. Everything after the old
    /// block, including any ID3v1 trailer, is copied unchanged.
    /// </summary>
    private static byte[] RebuildMp3(string genre, int? year, string? title, string? artist, byte[] data)
    {
        var id3 = BuildId3TagFromFullFile(data, genre, year, title, artist);

        var id3Block = FindId3AtStart(data);
        // With no tag at the start, restStart is 0 and the whole original file follows the new
        // tag.
        var restStart = id3Block?.End ?? 0;

        using var ms = new MemoryStream();
        ms.Write(id3);
        ms.Write(data, restStart, data.Length - restStart);
        return ms.ToArray();
    }

    /// <summary>
    /// Rebuilds an AIFF file by putting the new ID3 chunk where the old one was, or by appending it
    /// at the end when there was none.
    /// </summary>
    private static byte[] RebuildAiff(string genre, int? year, string? title, string? artist, byte[] data, string path)
    {
        if (data.Length < 12)
            throw new TagWriteFailedException(path, "Invalid AIFF file");

        var existing = FindId3ChunkInAiff(data) is { } chunk ? Slice(data, chunk) : null;
        var id3Data  = BuildId3TagCore(existing, genre, year, title, artist);

        using var ms = new MemoryStream();
        var existingChunk = FindId3ChunkInAiff(data);

        if (existingChunk is { } c)
        {
            // The chunk range covers only the payload. Its 8-byte ID and size header start 8 bytes
            // earlier.
            var headerStart = c.Start - 8;
            ms.Write(data, 0, headerStart);
            AppendIffChunk(ms, "ID3 ", id3Data);
            // Skips the old chunk's pad byte when its payload length is odd. Example: a 101-byte
            // payload ends at c.End, and the next chunk starts at c.End + 1.
            var after = c.End + c.Count % 2;
            if (after < data.Length) ms.Write(data, after, data.Length - after);
        }
        else
        {
            ms.Write(data);
            AppendIffChunk(ms, "ID3 ", id3Data);
        }

        var result = ms.ToArray();
        // The FORM size at offset 4 counts everything after the first 8 bytes. It is rewritten
        // because the tag length has changed.
        Array.Copy(BigEndianBytes((uint)(result.Length - 8)), 0, result, 4, 4);
        return result;
    }

    /// <summary>
    /// Same rebuild as for AIFF, but with a lowercase "id3 " chunk and little-endian RIFF sizes.
    /// </summary>
    private static byte[] RebuildWav(string genre, int? year, string? title, string? artist, byte[] data, string path)
    {
        if (data.Length < 12)
            throw new TagWriteFailedException(path, "Invalid WAV file");

        var existing = FindId3ChunkInWav(data) is { } chunk ? Slice(data, chunk) : null;
        var id3Data  = BuildId3TagCore(existing, genre, year, title, artist);

        using var ms = new MemoryStream();
        var existingChunk = FindId3ChunkInWav(data);

        if (existingChunk is { } c)
        {
            var headerStart = c.Start - 8;
            ms.Write(data, 0, headerStart);
            AppendRiffChunk(ms, "id3 ", id3Data);
            var after = c.End + c.Count % 2;
            if (after < data.Length) ms.Write(data, after, data.Length - after);
        }
        else
        {
            ms.Write(data);
            AppendRiffChunk(ms, "id3 ", id3Data);
        }

        var result = ms.ToArray();
        // The RIFF size at offset 4 is little-endian and, like the FORM size, excludes the first 8
        // bytes.
        Array.Copy(LittleEndianBytes((uint)(result.Length - 8)), 0, result, 4, 4);
        return result;
    }

    /// <summary>
    /// If the file already starts with an ID3v2 tag, that tag is the base for the new one.
    /// Otherwise, fields from an ID3v1 trailer are turned into v2 frames.
    /// </summary>
    private static byte[] BuildId3TagFromFullFile(byte[] existingData, string newGenre, int? year, string? title, string? artist)
    {
        var existingBlock = FindId3AtStart(existingData);

        if (existingBlock is { } block)
            return BuildId3TagCore(Slice(existingData, block), newGenre, year, title, artist);

        var legacyFrames = new List<byte>();

        // ID3v1 is a fixed 128-byte block at the end of the file, marked by "TAG". The title takes
        // bytes 3–32, the artist 33–62, the album 63–92 and the year 93–96.
        if (existingData.Length >= 128)
        {
            var baseOffset = existingData.Length - 128;

            if (existingData[baseOffset]     == (byte)'T' &&
                existingData[baseOffset + 1] == (byte)'A' &&
                existingData[baseOffset + 2] == (byte)'G')
            {
                // ID3v1 fields are fixed-width Latin-1 strings. NUL, space and tab are trimmed
                // from both ends, so an unused field becomes empty and is skipped.
                string ReadId3V1String(int offset, int length) =>
                    System.Text.Encoding.Latin1.GetString(existingData, baseOffset + offset, length)
                        .Trim('\0', ' ', '\t');

                var v1Title  = ReadId3V1String(3,  30);
                var v1Artist = ReadId3V1String(33, 30);
                var album   = ReadId3V1String(63, 30);
                var yearStr = ReadId3V1String(93, 4);

                // A title or artist that this write gives replaces the old one instead of
                // standing beside it.
                if (title  is null && v1Title.Length  > 0) legacyFrames.AddRange(BuildTextFrame("TIT2", v1Title));
                if (artist is null && v1Artist.Length > 0) legacyFrames.AddRange(BuildTextFrame("TPE1", v1Artist));
                if (album.Length   > 0) legacyFrames.AddRange(BuildTextFrame("TALB", album));
                // The old year is only carried over when no new year is given and it is four
                // digits, for example "1998".
                if (!year.HasValue && yearStr.Length == 4 && int.TryParse(yearStr, out _))
                    legacyFrames.AddRange(BuildTextFrame("TYER", yearStr));
            }
        }

        return BuildId3TagCore(null, newGenre, year, title, artist, legacyFrames.ToArray());
    }

    /// <summary>
    /// Assembles a complete ID3v2.3 tag. First come any given extra frames, then the old frames
    /// that the write does not replace, then the new text frames and 512 bytes of zero padding.
    /// </summary>
    private static byte[] BuildId3TagCore(byte[]? existing, string newGenre, int? year, string? title, string? artist, byte[]? extraFrames = null)
    {
        using var frames = new MemoryStream();

        if (extraFrames is { Length: > 0 }) frames.Write(extraFrames);

        // Nur die Frames werden uebernommen, die NICHT von diesem Write selbst neu geschrieben werden.
        var newFrameIds = new HashSet<string> { "TCON" };
        if (year   is not null) { newFrameIds.Add("TYER"); newFrameIds.Add("TDRC"); }
        if (title  is not null) newFrameIds.Add("TIT2");
        if (artist is not null) newFrameIds.Add("TPE1");

        // Fewer than 10 bytes cannot hold a tag header, so nothing is copied and the tag is built
        // from the new frames alone.
        if (existing is { Length: >= 10 })
        {
            var version = existing[3];
            var flags   = existing[5];
            var pos     = 10;

            if ((flags & 0x40) != 0 && pos + 4 <= existing.Length)
            {
                var extSize = version == 4
                    ? DecodeSynchsafe(existing[pos..(pos + 4)])
                    : 4 + (long)BigEndianUInt32(existing, pos);
                pos += (int)extSize;
            }

            while (pos + 10 <= existing.Length)
            {
                if (existing[pos] == 0) break; // Padding-Ende

                // Steht an dieser Position kein echter Frame-Header, endet die Kopie hier.
                if (!IsValidFrameId(existing, pos))
                {
                    // The frames read so far are kept, and everything from this offset onward is
                    // dropped from the new tag.
                    DebugLogger.Shared.Log($"ID3: Frame-Kopie abgebrochen (ungültige Frame-ID bei Offset {pos}) — {existing.Length - pos} Bytes nicht übernommen", DebugLogger.Level.Error);
                    break;
                }

                var frameId      = System.Text.Encoding.ASCII.GetString(existing, pos, 4);
                // Gleiche Größen-Lesung wie ExtractTcon/ExtractFrameText.
                var frameSize = (int)(version == 4
                    ? (uint)V24FrameSize(existing, pos, existing.Length)
                    : BigEndianUInt32(existing, pos + 4));

                if (frameSize < 0)
                {
                    DebugLogger.Shared.Log($"ID3: Frame-Kopie abgebrochen bei {frameId} (ungültige Größe) — {existing.Length - pos} Bytes nicht übernommen", DebugLogger.Level.Error);
                    break;
                }

                var dataEnd      = pos + 10 + frameSize;
                if (dataEnd > existing.Length)
                {
                    DebugLogger.Shared.Log($"ID3: Frame-Kopie abgebrochen bei {frameId} (Frame-Ende hinter Tag-Ende) — {existing.Length - pos} Bytes nicht übernommen", DebugLogger.Level.Error);
                    break;
                }

                if (!newFrameIds.Contains(frameId))
                {
                    var status = existing[pos + 8];
                    var format = existing[pos + 9];
                    var body   = existing[(pos + 10)..dataEnd];
                    if (version == 4)
                    {
                        // v2.4 frame flags sit one bit lower, a frame may be unsynchronised alone,
                        // and the group byte, encryption method and synchsafe data length come
                        // first. v2.3 wants the decompressed size, encryption method and group
                        // byte in that order, and has no UTF-8, so UTF-8 text becomes UTF-16.
                        if ((format & 0x02) != 0) { var raw = body; body = raw.Where((b, k) => !(b == 0 && k > 0 && raw[k - 1] == 0xFF)).ToArray(); }
                        int g = (format & 0x40) != 0 ? 1 : 0, e = (format & 0x04) != 0 ? 1 : 0, d = (format & 0x01) != 0 ? 4 : 0;
                        if (body.Length >= g + e + d)
                        {
                            byte[] size = (format & 0x08) != 0 && d == 4 ? BigEndianBytes((uint)DecodeSynchsafe(body[(g + e)..(g + e + 4)])) : [];
                            body = [.. size, .. body[g..(g + e)], .. body[..g], .. body[(g + e + d)..]];
                            if (frameId[0] == 'T' && (format & 0x0C) == 0 && body.Length > g && body[g] == 0x03)
                                body = [.. body[..g], 0x01, .. System.Text.Encoding.Unicode.GetPreamble(), .. System.Text.Encoding.Unicode.GetBytes(System.Text.Encoding.UTF8.GetString(body, g + 1, body.Length - g - 1))];
                        }
                        status = (byte)((status << 1) & 0xE0);
                        format = (byte)(((format & 0x08) != 0 ? 0x80 : 0) | ((format & 0x04) != 0 ? 0x40 : 0) | ((format & 0x40) != 0 ? 0x20 : 0));
                    }
                    frames.Write(existing, pos, 4);
                    // The size is written as plain big-endian, the v2.3 form, however it was read.
                    // This re-encodes v2.4 synchsafe sizes for the v2.3 header written below.
                    frames.Write(BigEndianBytes((uint)body.Length));
                    frames.WriteByte(status);
                    frames.WriteByte(format);
                    frames.Write(body);
                }

                pos = dataEnd;
            }
        }

        frames.Write(BuildTextFrame("TCON", newGenre));
        if (year is { } y) frames.Write(BuildTextFrame("TYER", y.ToString()));
        if (title  is not null) frames.Write(BuildTextFrame("TIT2", title));
        if (artist is not null) frames.Write(BuildTextFrame("TPE1", artist));

        // The padding lets a later in-place edit grow the tag without moving the audio data.
        frames.Write(new byte[512]); // Padding

        var frameBytes = frames.ToArray();

        using var tag = new MemoryStream();
        tag.WriteByte((byte)'I');
        tag.WriteByte((byte)'D');
        tag.WriteByte((byte)'3');
        // Version bytes 03 00 and flags 00: ID3v2.3 without an extended header.
        tag.WriteByte(0x03);
        tag.WriteByte(0x00);
        tag.WriteByte(0x00);
        // The tag size counts only the frames and padding, not this 10-byte header.
        tag.Write(EncodeSynchsafe(frameBytes.Length));
        tag.Write(frameBytes);

        return tag.ToArray();
    }

    /// <summary>
    /// Builds one text frame: a 4-byte ID, the payload length as big-endian, two zero flag bytes,
    /// then the payload. Example: "House" gives a 13-byte payload and a 23-byte frame.
    /// </summary>
    private static byte[] BuildTextFrame(string id, string text)
    {
        // TEXT: UTF-16 with a byte-order mark (encoding byte 1), as ID3v2.3 has no UTF-8
        byte[] textBytes  = [.. System.Text.Encoding.Unicode.GetPreamble(), .. System.Text.Encoding.Unicode.GetBytes(text)];
        var frameData     = new byte[1 + textBytes.Length];
        // Encoding byte 0x01 is followed by the BOM and the UTF-16LE bytes, with no trailing NUL.
        frameData[0]      = 0x01;
        Array.Copy(textBytes, 0, frameData, 1, textBytes.Length);

        using var frame = new MemoryStream();
        frame.Write(System.Text.Encoding.ASCII.GetBytes(id));
        frame.Write(BigEndianBytes((uint)frameData.Length));
        frame.WriteByte(0x00);
        frame.WriteByte(0x00);
        frame.Write(frameData);
        return frame.ToArray();
    }

    /// <summary>
    /// Writes an IFF chunk: the ID, a big-endian payload length, the payload, and one pad byte when
    /// the length is odd. The stored length does not count the pad byte.
    /// </summary>
    private static void AppendIffChunk(MemoryStream stream, string id, byte[] payload)
    {
        stream.Write(System.Text.Encoding.ASCII.GetBytes(id));
        stream.Write(BigEndianBytes((uint)payload.Length));
        stream.Write(payload);
        if (payload.Length % 2 != 0) stream.WriteByte(0x00);
    }

    /// <summary>
    /// RIFF counterpart of AppendIffChunk, with the same padding rule but a little-endian length.
    /// </summary>
    private static void AppendRiffChunk(MemoryStream stream, string id, byte[] payload)
    {
        stream.Write(System.Text.Encoding.ASCII.GetBytes(id));
        stream.Write(LittleEndianBytes((uint)payload.Length));
        stream.Write(payload);
        if (payload.Length % 2 != 0) stream.WriteByte(0x00);
    }

    // MARK: - Kleine Helfer

    private static string DecodeText(byte[] raw, byte encoding)
    {
        // Encoding bytes 0 to 3 select Latin-1, UTF-16 with a BOM, UTF-16BE and UTF-8. Any other
        // value is decoded as UTF-8.
        var text = encoding switch
        {
            0x00 => System.Text.Encoding.Latin1.GetString(raw),
            0x01 => DecodeUtf16WithBom(raw),
            0x02 => System.Text.Encoding.BigEndianUnicode.GetString(raw),
            0x03 => System.Text.Encoding.UTF8.GetString(raw),
            _    => System.Text.Encoding.UTF8.GetString(raw)
        };

        // Text frames may end in NUL or hold several NUL-separated values. The first non-empty
        // part is returned: "\0Techno\0House" gives "Techno", and all-NUL text gives "".
        if (text.IndexOf('\0') < 0) return text;

        foreach (var part in text.Split('\0'))
            if (part.Length > 0) return part;
        return "";
    }

    /// <summary>
    /// The BOM picks the byte order and is dropped from the result. Without a BOM, big-endian is
    /// assumed.
    /// </summary>
    private static string DecodeUtf16WithBom(byte[] raw)
    {
        if (raw.Length >= 2)
        {
            if (raw[0] == 0xFF && raw[1] == 0xFE)
                return System.Text.Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
            if (raw[0] == 0xFE && raw[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
        }
        return System.Text.Encoding.BigEndianUnicode.GetString(raw);
    }

    /// <summary>
    /// Accepts only the bytes 0–9 and A–Z, the character set of ID3v2.3 and v2.4 frame IDs.
    /// Lowercase or zero bytes return false.
    /// </summary>
    private static bool IsValidFrameId(byte[] data, int offset)
    {
        for (var k = 0; k < 4; k++)
        {
            byte b = data[offset + k];
            if (!((b is >= 0x30 and <= 0x39) || (b is >= 0x41 and <= 0x5A)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false instead of throwing when the pattern would run past the end of the array.
    /// </summary>
    private static bool MatchBytes(byte[] data, int offset, byte[] bytes)
    {
        if (offset + bytes.Length > data.Length) return false;
        for (var k = 0; k < bytes.Length; k++)
            if (data[offset + k] != bytes[k]) return false;
        return true;
    }

    /// <summary>
    /// Liest ein Big-Endian-uint32; liefert 0, wenn hinter <paramref name="offset"/>
    /// keine vier Bytes mehr stehen.
    /// </summary>
    private static uint BigEndianUInt32(byte[] data, int offset)
    {
        if (offset + 4 > data.Length) return 0;
        // Packs four bytes, most significant first. For example, 00 00 01 00 gives 256.
        return (uint)data[offset] << 24 | (uint)data[offset + 1] << 16
             | (uint)data[offset + 2] << 8 | data[offset + 3];
    }

    /// <summary>
    /// Liest ein Little-Endian-uint32; liefert 0, wenn hinter <paramref name="offset"/>
    /// keine vier Bytes mehr stehen.
    /// </summary>
    private static uint LittleEndianUInt32(byte[] data, int offset)
    {
        if (offset + 4 > data.Length) return 0;
        return data[offset] | (uint)data[offset + 1] << 8
             | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;
    }

    private static byte[] BigEndianBytes(uint value) =>
        [(byte)(value >> 24 & 0xFF), (byte)(value >> 16 & 0xFF),
         (byte)(value >> 8 & 0xFF),   (byte)(value & 0xFF)];

    private static byte[] LittleEndianBytes(uint value) =>
        [(byte)(value & 0xFF),       (byte)(value >> 8 & 0xFF),
         (byte)(value >> 16 & 0xFF), (byte)(value >> 24 & 0xFF)];

    /// <summary>
    /// Copies the range into a new array, so later changes to the result do not affect the source.
    /// </summary>
    private static byte[] Slice(byte[] data, ByteRange range)
    {
        var result = new byte[range.Count];
        Array.Copy(data, range.Start, result, 0, range.Count);
        return result;
    }


    // MARK: - ID3v2-Encode/Decode

    /// Immutable byte range struct.
    private readonly record struct ByteRange(int Start, int End)
    {
        /// <summary>
        /// End is exclusive, so Count is the number of bytes in the range.
        /// </summary>
        public int Count => End - Start;
    }

    /// <summary>
    /// ID3v2-Encode/Decode — vier Bytes (je oberes Bit 0) statt normal-Big-Endian.
    /// </summary>
    public static byte[] EncodeSynchsafe(int value)
    {
        // Stores 7 bits per byte from the lowest byte upward, keeping each top bit clear. For
        // example, 257 gives 00 00 02 01. Values above 268,435,455 (2^28 − 1) lose their upper
        // bits.
        var bytes = new byte[4];
        var v = value;
        for (var i = 3; i >= 0; i--)
        {
            bytes[i] = (byte)(v & 0x7F);
            v >>= 7;
        }
        return bytes;
    }

    /// <summary>ID3v2-Decode in <see cref="EncodeSynchsafe"/>-Mathematik (4×7 Bit pro Byte).</summary>
    public static int DecodeSynchsafe(byte[] bytes)
    {
        var result = 0;
        foreach (var b in bytes)
            result = result << 7 | b & 0x7F;
        return result;
    }
}
