/*
 * Holds one track's file tags, lookup results and processing state as a bindable object. Each
 * setter skips equal values and then raises PropertyChanged for itself and for the derived display
 * and sort properties that read it. The year comes from ManualYear, then DiscoveredYear, then
 * Year. OriginalYearForDecade can override that year for the decade only. OriginalYearTag keeps
 * the constructor's year so that comparisons still refer to the file's tag after edits. Derived
 * values that depend on App.Settings are not re-raised by any setter, so RefreshYearComparison
 * must be called when those settings change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.Models;

public sealed class MusicFile : INotifyPropertyChanged
{
    public Guid Id { get; } = Guid.NewGuid();

    private string _title;
    private string _artist;
    private string _album;
    private int? _year;
    private string _genre;
    private int? _discoveredYear;
    private string _discoveredGenre;
    private int? _manualYear;
    private ProcessingStatus _status = ProcessingStatus.Pending;
    /// <summary>
    /// Starts empty, and the setter turns null into an empty list, so readers never get null.
    /// </summary>
    private IReadOnlyList<YearSuggestion> _yearSuggestions = Array.Empty<YearSuggestion>();
    private int? _originalYearForDecade;
    private bool _wasAutoFixed;
    private bool _isSelected;

    public IReadOnlyList<YearSuggestion> YearSuggestions
    {
        get => _yearSuggestions;
        set { _yearSuggestions = value ?? Array.Empty<YearSuggestion>(); OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Set once from the constructor's year and never changed, unlike Year, which can be edited.
    /// </summary>
    public int? OriginalYearTag { get; }
    public DateTime? AddedDate { get; }
    public DateTime? ModifiedDate { get; }
    public string FilePath { get; }

    /// <summary>Roher Titel, wie die Datei ihn trägt (kann leer sein).</summary>
    public string TagTitle { get; }

    /// <summary>Roher Artist, wie die Datei ihn trägt (kann leer sein).</summary>
    public string TagArtist { get; }

    public string Title
    {
        get => _title;
        set { if (_title == value) return; _title = value; OnPropertyChanged(); }
    }

    public string Artist
    {
        get => _artist;
        set { if (_artist == value) return; _artist = value; OnPropertyChanged(); }
    }

    public string Album
    {
        get => _album;
        set { if (_album == value) return; _album = value; OnPropertyChanged(); }
    }

    public int? Year
    {
        get => _year;
        set
        {
            if (_year == value) return;
            _year = value;
            OnPropertyChanged();
            // RaiseComputedChanged re-raises every derived property that reads Year through
            // EffectiveYear; HasCompleteDecadeInGenre reads Year itself.
            RaiseComputedChanged();
            OnPropertyChanged(nameof(HasCompleteDecadeInGenre));
        }
    }

    public string Genre
    {
        get => _genre;
        set
        {
            if (_genre == value) return;
            _genre = value;
            OnPropertyChanged();
            // Genre feeds only the two decade-in-genre flags, not TargetDecade.
            OnPropertyChanged(nameof(HasDecadeInGenre));
            OnPropertyChanged(nameof(HasCompleteDecadeInGenre));
        }
    }

    public double Duration { get; }
    public AudioFormat Format { get; }

    public int? DiscoveredYear
    {
        get => _discoveredYear;
        set
        {
            if (_discoveredYear == value) return;
            _discoveredYear = value;
            OnPropertyChanged();
            RaiseComputedChanged();
        }
    }

    public string? DiscoveredGenre
    {
        get => _discoveredGenre;
        set
        {
            if (_discoveredGenre == value) return;
            _discoveredGenre = value;
            OnPropertyChanged();
            // The badge label and detail text are built from both Status and DiscoveredGenre, so
            // both must be re-raised here.
            OnPropertyChanged(nameof(StatusShortLabel));
            OnPropertyChanged(nameof(StatusDetailText));
        }
    }

    public int? ManualYear
    {
        get => _manualYear;
        set
        {
            if (_manualYear == value) return;
            _manualYear = value;
            OnPropertyChanged();
            RaiseComputedChanged();
        }
    }

    public int? OriginalYearForDecade
    {
        get => _originalYearForDecade;
        set
        {
            if (_originalYearForDecade == value) return;
            _originalYearForDecade = value;
            OnPropertyChanged();
            // This year feeds only the decade, so EffectiveYear and YearForSort stay unchanged.
            OnPropertyChanged(nameof(TargetDecade));
            OnPropertyChanged(nameof(DecadeForSort));
        }
    }

    public ProcessingStatus Status
    {
        get => _status;
        set
        {
            // ProcessingStatus defines Equals but no == operator, so this compares references:
            // replacing YearFound(1999) with another YearFound(1999) instance still raises every
            // notification below.
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusShortLabel));
            OnPropertyChanged(nameof(StatusDetailText));
            OnPropertyChanged(nameof(StatusColorBrush));
            OnPropertyChanged(nameof(StatusIsClickable));
            OnPropertyChanged(nameof(StatusRank));
            OnPropertyChanged(nameof(YearComparison));
            // YearComparison and YearDisplay depend on Status because YearNotFound yields Problem
            // and shows a dash.
            OnPropertyChanged(nameof(YearDisplay));
        }
    }

    public string StatusShortLabel => DJMusicTagger.App.Utilities.StatusBadgeFormatter.ShortLabel(Status, DiscoveredGenre);
    public string StatusDetailText => DJMusicTagger.App.Utilities.StatusBadgeFormatter.DetailText(Status, DiscoveredGenre);
    public System.Windows.Media.Brush StatusColorBrush => DJMusicTagger.App.Utilities.StatusBadgeFormatter.ColorBrush(Status);
    public bool StatusIsClickable => DJMusicTagger.App.Utilities.StatusBadgeFormatter.IsClickable(Status);

    public bool WasAutoFixed
    {
        get => _wasAutoFixed;
        set
        {
            if (_wasAutoFixed == value) return;
            _wasAutoFixed = value;
            OnPropertyChanged();
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: ManualYear null, DiscoveredYear 1987, Year 1990 gives 1987; a manual entry
    /// overrides both.
    /// </summary>
    public int? EffectiveYear => ManualYear ?? DiscoveredYear ?? Year;
    /// <summary>
    /// OriginalYearForDecade takes precedence over EffectiveYear; when both are null there is no
    /// decade.
    /// </summary>
    public string? TargetDecade => (OriginalYearForDecade ?? EffectiveYear) is int year
        ? DJMusicTagger.App.Utilities.DecadeCalculator.Decade(year, App.Settings.DecadeRules)
        : null;

    public bool HasDecadeInGenre => DJMusicTagger.App.Utilities.DecadeCalculator.ContainsDecade(Genre, App.Settings.DecadeRules);
    public bool HasCompleteDecadeInGenre
    {
        get
        {
            // Example with a known decade string D: Genre "D" with no Year gives false, while "D
            // Disco" leaves "Disco" and gives true.
            if (!HasDecadeInGenre) return false;
            // When a year tag exists, the genre counts as complete without checking for other
            // text.
            if (Year.HasValue) return true;
            var rest = Genre;
            foreach (var decade in DJMusicTagger.App.Utilities.DecadeCalculator.KnownDecades(App.Settings.DecadeRules))
                rest = rest.Replace(decade, "");
            return rest.Trim().Length > 0;
        }
    }
    /// <summary>
    /// Falls back to an empty string when Path.GetDirectoryName returns null.
    /// </summary>
    public string Directory => Path.GetDirectoryName(FilePath) ?? "";
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>Non-null sort key: <c>-1</c> ⇒ sortiert unterhalb jedes gültigen Jahres (inkl. Jahr 0).</summary>
    public int YearForSort => EffectiveYear ?? -1;

    /// <summary>Non-null sort key for the decade column; empty string sorts before every decade.</summary>
    public string DecadeForSort => TargetDecade ?? "";
    public string FormatLabel => Format.DisplayName();

    /// <summary>
    /// Lower ranks sort first, so errors and not-found files lead an ascending sort; any other kind
    /// gets 7.
    /// </summary>
    public int StatusRank => Status.Kind switch
    {
        ProcessingStatusKind.Error => 0,
        ProcessingStatusKind.YearNotFound => 1,
        ProcessingStatusKind.Pending => 2,
        ProcessingStatusKind.LookingUp => 3,
        ProcessingStatusKind.YearFound => 4,
        ProcessingStatusKind.Updated => 5,
        ProcessingStatusKind.AlreadyHasDecade => 6,
        _ => 7,
    };
    /// <summary>
    /// Missing dates display as a dash, and the sort keys below use DateTime.MinValue, so missing
    /// dates sort before every real date.
    /// </summary>
    public string AddedDisplay => AddedDate?.ToShortDateString() ?? "–";
    public string ModifiedDisplay => ModifiedDate?.ToShortDateString() ?? "–";
    public DateTime AddedSort => AddedDate ?? DateTime.MinValue;
    public DateTime ModifiedSort => ModifiedDate ?? DateTime.MinValue;

    /// <summary>
    /// Compares ManualYear ?? DiscoveredYear against the untouched OriginalYearTag, not the
    /// editable Year. Example: discovered 1999 and tag 1998 give Different. A YearNotFound status
    /// gives Problem even when both years exist, and the UseExistingYearTag setting suppresses the
    /// comparison entirely.
    /// </summary>
    public YearComparison YearComparison
    {
        get
        {
            if (App.Settings.UseExistingYearTag) return YearComparison.None;
            if (Status.Kind == ProcessingStatusKind.YearNotFound) return YearComparison.Problem;
            var discovered = ManualYear ?? DiscoveredYear;
            if (discovered == null || OriginalYearTag == null) return YearComparison.None;
            return discovered == OriginalYearTag ? YearComparison.Same : YearComparison.Different;
        }
    }

    /// <summary>
    /// Shows a dash for Problem, otherwise the effective year, or empty when no year is known.
    /// </summary>
    public string YearDisplay => YearComparison == YearComparison.Problem ? "–" : (EffectiveYear?.ToString() ?? "");
    /// <summary>
    /// Lets callers re-raise the comparison after App.Settings.UseExistingYearTag changes, because
    /// no setter here observes that setting.
    /// </summary>
    public void RefreshYearComparison()
    {
        OnPropertyChanged(nameof(YearComparison));
        OnPropertyChanged(nameof(YearDisplay));
    }
    /// <summary>
    /// Fractions of a second are dropped before splitting. Example: 245.7 becomes 245 and shows
    /// "4:05". A zero or negative duration shows "-".
    /// </summary>
    public string DurationString
    {
        get
        {
            if (Duration <= 0) return "-";
            int minutes = (int)Duration / 60;
            int seconds = (int)Duration % 60;
            return $"{minutes}:{seconds:D2}";
        }
    }

    private void RaiseComputedChanged()
    {
        OnPropertyChanged(nameof(EffectiveYear));
        OnPropertyChanged(nameof(TargetDecade));
        OnPropertyChanged(nameof(YearForSort));
        OnPropertyChanged(nameof(DecadeForSort));
        OnPropertyChanged(nameof(YearComparison));
        OnPropertyChanged(nameof(YearDisplay));
    }

    public MusicFile(string filePath, string? title, string? artist, string? album,
                     int? year, string? genre,
                     double duration, AudioFormat format, bool wasAutoFixed = false,
                     string? tagTitle = null, string? tagArtist = null,
                     DateTime? addedDate = null, DateTime? modifiedDate = null)
    {
        FilePath = filePath;
        // The same year initialises both the fixed OriginalYearTag and the editable Year.
        OriginalYearTag = year;
        AddedDate = addedDate;
        ModifiedDate = modifiedDate;
        // The raw tag fields fall back to the display title or artist, then to an empty string.
        TagTitle = tagTitle ?? title ?? "";
        TagArtist = tagArtist ?? artist ?? "";
        // An empty title becomes the file name without its extension, e.g. "C:\Music\song.mp3"
        // gives "song"; TagTitle still keeps the raw value.
        _title = string.IsNullOrEmpty(title)
            ? Path.GetFileNameWithoutExtension(filePath)
            : title!;
        _artist = artist!;
        _album = album!;
        _year = year;
        _genre = genre!;
        Duration = duration;
        Format = format;
        _wasAutoFixed = wasAutoFixed;
    }
}
