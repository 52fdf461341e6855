/*
 * Holds a three-part version number parsed from dotted text and orders versions by major, then
 * minor, then patch, so the update check can compare the running build with the server's.
 */
namespace DJMusicTagger.App.Services;

public readonly struct AppVersion : IComparable<AppVersion>
{
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    private AppVersion(int major, int minor, int patch)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>
    /// Accepts "1.3", "1.3.7", or extended forms like "1.8.0.30" by taking the first three numeric components.
    /// </summary>
    public static AppVersion? Parse(string text)
    {
        var parts = text.Trim().Split('.')
            .Select(p => int.TryParse(p, out var n) ? (int?)n : null)
            .Where(n => n != null)
            .Select(n => n!.Value)
            .ToArray();

        if (parts.Length < 2)
            return null;

        return new AppVersion(
            major: parts[0],
            minor: parts[1],
            patch: parts.Length >= 3 ? parts[2] : 0
        );
    }

    public int CompareTo(AppVersion other)
    {
        var compareMajor = Major.CompareTo(other.Major);
        if (compareMajor != 0) return compareMajor;
        var compareMinor = Minor.CompareTo(other.Minor);
        return compareMinor != 0 ? compareMinor : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    /// <summary>
    /// Equality goes through CompareTo, which stays consistent with GetHashCode because equal
    /// versions have identical fields.
    /// </summary>
    public static bool operator ==(AppVersion a, AppVersion b) => a.CompareTo(b) == 0;
    public static bool operator !=(AppVersion a, AppVersion b) => a.CompareTo(b) != 0;

    public override bool Equals(object? obj) => obj is AppVersion other && this == other;
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
