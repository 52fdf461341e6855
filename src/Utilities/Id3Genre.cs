/*
 * Turns ID3 numeric genre references into names: "17", "(17)" and "(17)Rock" all give "Rock",
 * "(RX)" and "(CR)" give "Remix" and "Cover". The names are the standard ID3v1 genre list with the
 * Winamp extensions (0–191). Plain text genres come back trimmed and otherwise unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

public static class Id3Genre
{
    /// <summary>Index = ID3v1 genre number.</summary>
    private static readonly string[] Names =
    [
        "Blues", "Classic Rock", "Country", "Dance", "Disco", "Funk", "Grunge", "Hip-Hop", "Jazz", "Metal",
        "New Age", "Oldies", "Other", "Pop", "R&B", "Rap", "Reggae", "Rock", "Techno", "Industrial",
        "Alternative", "Ska", "Death Metal", "Pranks", "Soundtrack", "Euro-Techno", "Ambient", "Trip-Hop", "Vocal", "Jazz+Funk",
        "Fusion", "Trance", "Classical", "Instrumental", "Acid", "House", "Game", "Sound Clip", "Gospel", "Noise",
        "AlternRock", "Bass", "Soul", "Punk", "Space", "Meditative", "Instrumental Pop", "Instrumental Rock", "Ethnic", "Gothic",
        "Darkwave", "Techno-Industrial", "Electronic", "Pop-Folk", "Eurodance", "Dream", "Southern Rock", "Comedy", "Cult", "Gangsta",
        "Top 40", "Christian Rap", "Pop/Funk", "Jungle", "Native American", "Cabaret", "New Wave", "Psychadelic", "Rave", "Showtunes",
        "Trailer", "Lo-Fi", "Tribal", "Acid Punk", "Acid Jazz", "Polka", "Retro", "Musical", "Rock & Roll", "Hard Rock",
        "Folk", "Folk-Rock", "National Folk", "Swing", "Fast Fusion", "Bebob", "Latin", "Revival", "Celtic", "Bluegrass",
        "Avantgarde", "Gothic Rock", "Progressive Rock", "Psychedelic Rock", "Symphonic Rock", "Slow Rock", "Big Band", "Chorus", "Easy Listening", "Acoustic",
        "Humour", "Speech", "Chanson", "Opera", "Chamber Music", "Sonata", "Symphony", "Booty Bass", "Primus", "Porn Groove",
        "Satire", "Slow Jam", "Club", "Tango", "Samba", "Folklore", "Ballad", "Power Ballad", "Rhythmic Soul", "Freestyle",
        "Duet", "Punk Rock", "Drum Solo", "A capella", "Euro-House", "Dance Hall", "Goa", "Drum & Bass", "Club-House", "Hardcore",
        "Terror", "Indie", "BritPop", "Afro-Punk", "Polsk Punk", "Beat", "Christian Gangsta Rap", "Heavy Metal", "Black Metal", "Crossover",
        "Contemporary Christian", "Christian Rock", "Merengue", "Salsa", "Thrash Metal", "Anime", "JPop", "Synthpop", "Abstract", "Art Rock",
        "Baroque", "Bhangra", "Big Beat", "Breakbeat", "Chillout", "Downtempo", "Dub", "EBM", "Eclectic", "Electro",
        "Electroclash", "Emo", "Experimental", "Garage", "Global", "IDM", "Illbient", "Industro-Goth", "Jam Band", "Krautrock",
        "Leftfield", "Lounge", "Math Rock", "New Romantic", "Nu-Breakz", "Post-Punk", "Post-Rock", "Psytrance", "Shoegaze", "Space Rock",
        "Trop Rock", "World Music", "Neoclassical", "Audiobook", "Audio Theatre", "Neue Deutsche Welle", "Podcast", "Indie Rock", "G-Funk", "Dubstep",
        "Garage Rock", "Psybient",
    ];

    /// <summary>One or more leading references such as "(17)(18)", then an optional refinement text.</summary>
    private static readonly Regex References = new(@"^\((\d+|RX|CR)\)(?:\((?:\d+|RX|CR)\))*(.*)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A bare number gives its name; leading references give the refinement text after them when
    /// there is one ("(17)Rock" → "Rock"), otherwise the first reference's name. "((" is the ID3v2.3
    /// escape for a literal "(". Numbers outside the list and plain text stay as they are (trimmed).
    /// </summary>
    public static string Normalize(string raw)
    {
        var text = raw.Trim().TrimEnd('\0');
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return NameOf(number) ?? text;

        var match = References.Match(text);
        if (match.Success)
        {
            var refinement = match.Groups[2].Value.Trim();
            if (refinement.Length > 0) return refinement;
            var first = match.Groups[1].Value;
            return first switch
            {
                "RX" => "Remix",
                "CR" => "Cover",
                _    => int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? NameOf(n) ?? text : text,
            };
        }

        return text.StartsWith("((", StringComparison.Ordinal) ? text[1..] : text;
    }

    private static string? NameOf(int number) => number >= 0 && number < Names.Length ? Names[number] : null;
}
