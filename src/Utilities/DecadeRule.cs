using System.ComponentModel;
using System.Text.Json.Serialization;

namespace DJMusicTagger.App.Utilities;

/// <summary>
/// One row of the decade table: the years From to To (both included) get Label in the genre tag.
/// </summary>
public sealed class DecadeRule : INotifyPropertyChanged
{
    public static IReadOnlyList<DecadeRule> Defaults { get; } =
    [
        new() { From = 1920, To = 1929, Label = "20er" },
        new() { From = 1930, To = 1939, Label = "30er" },
        new() { From = 1940, To = 1949, Label = "40er" },
        new() { From = 1950, To = 1959, Label = "50er" },
        new() { From = 1960, To = 1969, Label = "60er" },
        new() { From = 1970, To = 1979, Label = "70er" },
        new() { From = 1980, To = 1989, Label = "80er" },
        new() { From = 1990, To = 1999, Label = "90er" },
        new() { From = 2000, To = 2009, Label = "2000er" },
        new() { From = 2010, To = 2019, Label = "2010er" },
        new() { From = 2020, To = 2029, Label = "2020er" },
    ];

    private bool _isInvalid;

    public int From { get; set; }
    public int To { get; set; }
    public string Label { get; set; } = "";

    /// <summary>Middle of the range, used when a decade is picked instead of a year.</summary>
    [JsonIgnore]
    public int RepresentativeYear => From + (To - From + 1) / 2;

    /// <summary>Set by the settings validation; paints the row red.</summary>
    [JsonIgnore]
    public bool IsInvalid
    {
        get => _isInvalid;
        set
        {
            if (_isInvalid == value) return;
            _isInvalid = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInvalid)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
