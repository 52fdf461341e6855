/*
 * Shows the files whose year is missing and collects a year for each one before any tag is
 * written. Every ProblemRow wraps one MusicFile and up to four suggestion chips. The row's
 * EditedYear is set by clicking a chip or by confirming the year edit dialog. Setting it updates
 * the chip marks and raises change notifications. The window listens to those notifications to
 * refresh its counters and the Apply button. Apply passes the resolved rows to the
 * ApplyResolvedAsync callback and then closes. Skip and Cancel close without handing anything
 * over.
 */
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace DJMusicTagger.App.Views;

public partial class ProblemResolutionWindow : Window
{
    // --- Inline-Jahrwahl-Chips -----------------------------------------------

    /// <summary>
    /// Anzeige-Datenobjekt für einen Jahresvorschlag einer Problem-Datei.
    /// </summary>
    public sealed class SuggestionChip : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isActive;

        public YearSuggestion Suggestion { get; }
        public int Year => Suggestion.Year;
        /// <summary>
        /// Text and Weight are computed from this flag, so the setter raises change notifications
        /// for them too; otherwise the chip button would keep its old caption and boldness.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Text));
                OnPropertyChanged(nameof(Weight));
            }
        }
        /// <summary>
        /// An active chip whose label is L shows "✓ L"; an inactive chip shows just L.
        /// </summary>
        public string Text => (IsActive ? "✓ " : "") + Suggestion.Label;
        public System.Windows.FontWeight Weight => IsActive ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        public string ToolTipText => Suggestion.IsUncertain
            ? Translations.L("Unsichere Quelle (KI bzw. Datei-Tag) — bitte prüfen, bevor du das Jahr übernimmst.",
                             "Unreliable source (AI or file tag) — please verify before accepting this year.")
            : Translations.L("Klicken, um dieses Jahr zu übernehmen.", "Click to use this year.");

        public SuggestionChip(YearSuggestion suggestion)
        {
            Suggestion = suggestion;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// The caller sets this callback to do the actual writing. If it stays null, Apply only closes
    /// the window.
    /// </summary>
    public Func<IReadOnlyList<(MusicFile File, int Year)>, Task>? ApplyResolvedAsync { get; set; }

    private readonly System.Collections.ObjectModel.ObservableCollection<ProblemRow> _rows = new();
    /// <summary>
    /// Both counts scan every row on each read, so ResolvedCount plus PendingCount always equals
    /// the number of rows.
    /// </summary>
    private int ResolvedCount => _rows.Count(r => r.EditedYear.HasValue);
    private int PendingCount => _rows.Count(r => !r.EditedYear.HasValue);
    /// <summary>
    /// Set by Apply before the callback is awaited, so row changes meanwhile cannot re-enable it.
    /// </summary>
    private bool _applying;

    public ProblemResolutionWindow(IReadOnlyList<MusicFile> problemFiles)
    {
        InitializeComponent();
        Title = Translations.L("Probleme auflösen", "Resolve Problems");
        HeadingText.Text = Title;
        SubtitleText.Text = Translations.L(
            $"{problemFiles.Count} Dateien, bei denen das Jahr nicht ermittelt werden konnte.",
            $"{problemFiles.Count} files where the year could not be determined.");
        FileColumn.Header = Translations.L("Datei", "File");
        AlbumColumn.Header = Translations.L("Album", "Album");
        GenreColumn.Header = Translations.L("Genre", "Genre");
        FormatColumn.Header = Translations.L("Format", "Format");
        YearDecadeColumn.Header = Translations.L("Jahr / Jahrzehnt", "Year / Decade");
        SuggestionsColumn.Header = Translations.L("Vorschläge", "Suggestions");
        ActionColumn.Header = Translations.L("Aktion", "Action");
        EnterYearMenuItem.Header = Translations.L("Jahr manuell eingeben…", "Enter year manually…");
        SkipAllMenuItem.Header = Translations.L("Alle überspringen", "Skip all");
        SkipAllButton.Content = Translations.L("Alle überspringen", "Skip all");
        CancelButton.Content = Translations.L("Abbrechen", "Cancel");
        ApplySelectedButton.Content = Translations.L("Ausgewählte aktualisieren", "Update Selected");

        foreach (var file in problemFiles)
        {
            var row = new ProblemRow(file);
            // Any row notification triggers a refresh. A single EditedYear change raises three
            // notifications, so the counters are redrawn three times.
            row.PropertyChanged += (_, __) => UpdateCounts();
            _rows.Add(row);
        }

        RowsDataGrid.ItemsSource = _rows;
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        ResolvedCountText.Text = Translations.L($"{ResolvedCount} aufgelöst", $"{ResolvedCount} resolved");
        PendingCountText.Text = Translations.L($"{PendingCount} ausstehend", $"{PendingCount} pending");
        // Apply stays disabled until at least one row has a year, and while an apply runs.
        ApplySelectedButton.IsEnabled = ResolvedCount > 0 && !_applying;
    }

    private void OpenYearEditWindow(ProblemRow row)
    {
        var dialog = new DJMusicTagger.App.Views.Components.YearEditWindow(row.File, row.EditedYear)
        { Owner = this };
        // The row changes only when ShowDialog returns true and the dialog reports Confirmed.
        // Closing the dialog any other way keeps the previous year.
        if (dialog.ShowDialog() == true && dialog.Confirmed)
        {
            row.EditedYear = dialog.SelectedYear;
        }
    }

    private void SuggestionChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not SuggestionChip chip) return;
        // The owning row is found by reference. SuggestionChip does not override Equals, and each
        // row creates its own chips, so a chip can match only the row that created it.
        var row = _rows.FirstOrDefault(r => r.Chips.Contains(chip));
        if (row == null) return;
        // A chip click can set or switch a year but cannot clear one. Clicking the already active
        // chip changes nothing, because the setter ignores equal values.
        row.EditedYear = chip.Year;
        DebugLogger.Shared.Log($"PROBLEM-DIALOG: Jahr {chip.Year} gewählt | {row.File.FileName}", DebugLogger.Level.Info);
    }

    private void EnterYearButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the cell's data context, which is the ProblemRow of that grid line.
        if (sender is not FrameworkElement fe || fe.Tag is not ProblemRow row) return;
        OpenYearEditWindow(row);
    }

    private void EnterYearMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The context menu acts on the selected grid row. If no row is selected, nothing happens.
        if (RowsDataGrid.SelectedItem is not ProblemRow row) return;
        OpenYearEditWindow(row);
    }

    private async void ApplySelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows with a year are passed on, in grid order; pending rows are left out.
        var selected = _rows
            .Where(r => r.EditedYear.HasValue)
            .Select(r => (r.File, r.EditedYear!.Value))
            .ToList();

        if (selected.Count == 0)
        {
            Close();
            return;
        }

        // Disabling Apply while the callback is awaited keeps a second click from starting another
        // run.
        _applying = true;
        ApplySelectedButton.IsEnabled = false;
        try
        {
            if (ApplyResolvedAsync != null)
            {
                await ApplyResolvedAsync(selected);
            }
        }
        finally
        {
            // The window closes even if the callback throws; the exception then escapes the async
            // void handler.
            Close();
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private void SkipAllButton_Click(object sender, RoutedEventArgs e) => Close();

    public sealed class ProblemRow : System.ComponentModel.INotifyPropertyChanged
    {
        private int? _editedYear;

        public MusicFile File { get; }
        /// <summary>
        /// Falls back to the file name when the title is null or empty.
        /// </summary>
        public string DisplayTitle => !string.IsNullOrEmpty(File.Title) ? File.Title : File.FileName;
        public IReadOnlyList<SuggestionChip> Chips { get; }
        public int? EditedYear
        {
            get => _editedYear;
            set
            {
                if (_editedYear == value) return;
                _editedYear = value;
                // Marks each chip whose year equals the new value. If EditedYear becomes 1998 and
                // the chips hold 1998 and 2001, only the first is marked. A null value clears
                // every mark.
                foreach (var chip in Chips)
                    chip.IsActive = value.HasValue && chip.Year == value.Value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(YearDecadeText));
                OnPropertyChanged(nameof(YearDecadeBrush));
            }
        }

        public string YearDecadeText
        {
            get
            {
                if (!EditedYear.HasValue) return Translations.L("Nicht gefunden", "Not found");
                int year = EditedYear.Value;
                // The decade comes from DecadeCalculator, using the decade rules in the current
                // settings, and is shown as "year → decade".
                string decade = DecadeCalculator.Decade(year, App.Settings.DecadeRules);
                return $"{year} → {decade}";
            }
        }

        public System.Windows.Media.Brush YearDecadeBrush => EditedYear.HasValue
            ? System.Windows.Media.Brushes.RoyalBlue
            : System.Windows.Media.Brushes.DarkOrange;

        public string EnterYearButtonText { get; } = Translations.L("Jahr eingeben…", "Enter year…");

        public ProblemRow(MusicFile file)
        {
            File = file;
            // Keeps at most the first four suggestions, in their original order.
            Chips = file.YearSuggestions
                .Take(4)
                .Select(s => new SuggestionChip(s))
                .ToList();
            // The row starts unresolved, so this loop leaves every chip inactive.
            _editedYear = null;
            foreach (var chip in Chips)
                chip.IsActive = _editedYear.HasValue && chip.Year == _editedYear.Value;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
