namespace DJMusicTagger.App.Utilities;

/// <summary>
/// One genre mapping: a looked-up genre label (Source, compared without case) is written as Target.
/// </summary>
public sealed class GenreMapping(string source, string target)
{
    public string Source { get; set; } = source;
    public string Target { get; set; } = target;

    public static IReadOnlyList<GenreMapping> Defaults =>
    [
        new("electronic", "Electronic"),
        new("electronica", "Electronic"),
        new("drum n bass", "Drum & Bass"),
        new("drum and bass", "Drum & Bass"),
        new("dnb", "Drum & Bass"),
        new("hip hop", "Hip-Hop"),
        new("hiphop", "Hip-Hop"),
        new("rnb", "R&B"),
        new("rhythm and blues", "R&B"),
        new("tech-house", "Tech House"),
        new("synthpop", "Synth-Pop"),
        new("synth pop", "Synth-Pop"),
        new("neue deutsche welle", "NDW"),
    ];

    private static GenreMapping? Find(string label, IEnumerable<GenreMapping> mappings) =>
        mappings.FirstOrDefault(m => string.Equals(m.Source.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool Contains(string label, IEnumerable<GenreMapping> mappings) => Find(label, mappings) is not null;

    /// <summary>The Target of the mapping for this label, or the label itself when none matches.</summary>
    public static string Apply(string label, IEnumerable<GenreMapping> mappings) => Find(label, mappings)?.Target ?? label;
}
