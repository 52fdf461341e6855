using System.Text.RegularExpressions;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// Years and decades: a plausible release year lies between 1920 and next year, and the decade
/// label written into the genre tag comes from the decade rules in the settings.
/// </summary>
public static class DecadeCalculator
{
    public const int EarliestYear = 1920;

    private static readonly Regex YearPattern = new(@"(?<!\d)(\d{4})(?!\d)", RegexOptions.CultureInvariant);

    /// <summary>A decade word of any rule set, such as "80er", "90s" or "2000er".</summary>
    private static readonly Regex DecadeWord = new(@"(?<!\S)'?\d{2,4}(?:er|s)(?!\S)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsPlausibleYear(int year) => year >= EarliestYear && year <= DateTime.Now.Year + 1;

    /// <summary>The first plausible four-digit year in a date or tag text ("1987-05-01" → 1987).</summary>
    public static int? ParseYear(string text)
    {
        foreach (Match m in YearPattern.Matches(text))
        {
            var year = int.Parse(m.Groups[1].Value);
            if (IsPlausibleYear(year)) return year;
        }
        return null;
    }

    /// <summary>The label of the rule that holds the year; without one, "80er" or "2010er" style.</summary>
    public static string Decade(int year, IEnumerable<DecadeRule> rules)
    {
        var rule = rules.FirstOrDefault(r => year >= r.From && year <= r.To && r.Label.Trim().Length > 0);
        if (rule is not null) return rule.Label.Trim();
        var start = year / 10 * 10;
        return start < 2000 ? $"{start % 100:00}er" : $"{start}er";
    }

    /// <summary>Every label of the rules, longest first, so "2000er" is found before "00er".</summary>
    public static IReadOnlyList<string> KnownDecades(IEnumerable<DecadeRule> rules) =>
        rules.Select(r => r.Label.Trim()).Where(l => l.Length > 0)
            .Distinct(StringComparer.Ordinal).OrderByDescending(l => l.Length).ToList();

    /// <summary>The first known decade label standing as a word in the genre, or null.</summary>
    public static string? ExtractDecade(string genre, IEnumerable<DecadeRule> rules) =>
        KnownDecades(rules).FirstOrDefault(d =>
            Regex.IsMatch(genre, $@"(?<!\S){Regex.Escape(d)}(?!\S)", RegexOptions.CultureInvariant));

    public static bool ContainsDecade(string genre, IEnumerable<DecadeRule> rules) => ExtractDecade(genre, rules) is not null;

    /// <summary>
    /// The genre with the decade label at its end; any decade word already in it is replaced, so
    /// "House 90er" with "80er" gives "House 80er" and an empty genre gives the label alone.
    /// </summary>
    public static string GenreWithDecade(string? genre, string decade)
    {
        var rest = Regex.Replace(DecadeWord.Replace(genre ?? "", ""), @"\s{2,}", " ").Trim();
        return rest.Length == 0 ? decade : rest + " " + decade;
    }
}
