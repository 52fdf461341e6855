/*
 * Connects a view model it creates itself to the named controls of the auto-mode screen, and
 * refreshes most control states by hand from property-change and log-change notifications. Source
 * picking, cancel, undo and problem review are passed straight to the view model. The playlist
 * filter popup works on a local list of picker items that is rebuilt from the view model each time
 * the button is clicked, and its result goes back to the view model only when the popup closes.
 * When the view model reports problem files, a modal window opens and is handed the view model's
 * apply method so it can write its fixes back through it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;
using DJMusicTagger.App.ViewModels;
using Microsoft.Win32;

namespace DJMusicTagger.App.Views;

public partial class AutoModeView : UserControl
{
    /// <summary>
    /// Created by the view itself. It is used as the DataContext for the XAML bindings and is also
    /// called directly by every handler here.
    /// </summary>
    private readonly AutoModeViewModel _viewModel = new();
    /// <summary>
    /// Working copy of the popup's checkboxes. It is filled when the popup opens and read when it
    /// closes, so the view model keeps its old filter until then.
    /// </summary>
    private readonly ObservableCollection<PlaylistPickerItem> _playlistItems = [];

    /// <summary>
    /// Set around code that assigns AllTracksCheckBox.IsChecked, so AllTracksCheckBox_Checked can
    /// tell those assignments from a user click and does not clear the playlist choices.
    /// </summary>
    private bool _suppressAllTracksEvent;

    public AutoModeView()
    {
        InitializeComponent();
        // Must be set before the bindings on SourceLabel, ProgressTotal, the counts, Log and
        // StartCommand can resolve.
        DataContext = _viewModel;

        _viewModel.ProblemsFound += OnProblemsFound;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Any added or removed log entry can switch between the empty-state text and the list, and
        // keeps the newest entry in view.
        _viewModel.Log.CollectionChanged += (_, _) =>
        {
            UpdateEmptyLogText();
            ScrollLogToEnd();
        };

        // Set in code because the picker items belong to this view and not to the view model.
        PlaylistItemsControl.ItemsSource = _playlistItems;

        // Runs once at startup to fill every label, and again on each language change raised by
        // the static Translations event.
        ApplyTranslations();
        Translations.LanguageChanged += ApplyTranslations;
    }

    // -------- Translations --------

    private void ApplyTranslations()
    {
        // Each Translations.L call here takes the German text first and the English text second.
        HeadingText.Text = Translations.L("Auto-Modus", "Auto Mode");
        SubtitleText.Text = Translations.L(
            "Verarbeitet alle Dateien im Verzeichnis automatisch.",
            "Automatically processes all files in the selected directory.");

        SelectDirectoryButton.Content = Translations.L("Verzeichnis", "Directory");
        SelectRekordboxButton.Content = Translations.L("Rekordbox XML", "Rekordbox XML");
        SubfoldersCheckBox.Content = Translations.L("Unterordner", "Subfolders");

        StartButton.Content = Translations.L("Starten", "Start");
        CancelButton.Content = Translations.L("Abbrechen", "Cancel");

        TotalLabel.Text = Translations.L("Gesamt", "Total");
        UpdatedLabel.Text = Translations.L("Aktualisiert", "Updated");
        SkippedLabel.Text = Translations.L("Übersprungen", "Skipped");
        ProblemsLabel.Text = Translations.L("Probleme", "Problems");
        OverallLabel.Text = Translations.L("Gesamt", "Overall");

        PlaylistPopupTitle.Text = Translations.L("Playlisten filtern", "Filter Playlists");
        AllTracksCheckBox.Content = Translations.L("Alle Tracks", "All tracks");
        // This label comes from the view model, which words it from the current filter, so it is
        // copied rather than translated here.
        PlaylistButton.Content = _viewModel.PlaylistButtonLabel;
        UndoButton.Content = Translations.L("Rückgängig", "Undo");

        // These methods also build translated text, so they rerun on a language change even when
        // the view model has not changed.
        UpdateEmptyLogText();
        UpdateProgressVisibility();
        UpdateRunningState();
        UpdateResultBanner();
    }

    // -------- Actions --------

    private void SelectDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = Translations.L("Verzeichnis wählen", "Choose Directory"),
        };

        // ShowDialog returns a nullable bool, and only true means a folder was confirmed. Cancel
        // or closing the dialog leaves the source unchanged.
        if (dialog.ShowDialog() == true)
        {
            _viewModel.SetDirectory(dialog.FolderName);
        }
    }

    private async void SelectRekordboxButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Translations.L("Rekordbox-XML wählen", "Choose Rekordbox XML"),
            Filter = "XML (*.xml)|*.xml",
        };

        if (dialog.ShowDialog() == true)
        {
            // The handler is async void so the UI stays responsive while the XML is loaded. The
            // user can still act on the screen until the awaited call returns.
            await _viewModel.SetRekordboxXmlAsync(dialog.FileName);
        }
    }

    private void PlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        _playlistItems.Clear();
        foreach (RekordboxXmlService.PlaylistInfo playlist in _viewModel.AvailablePlaylists)
        {
            string? folderPrefix = null;
            // Drops the last segment of the path. For example, "Sets / House / Warmup" splits into
            // 3 parts and gives the prefix "Sets / House". A path with no " / " gives one part and
            // leaves the prefix null.
            string[] folderParts = playlist.FolderPath.Split(" / ");
            if (folderParts.Length > 1)
            {
                folderPrefix = string.Join(" / ", folderParts.Take(folderParts.Length - 1));
            }

            _playlistItems.Add(new PlaylistPickerItem
            {
                Id = playlist.Id,
                Name = playlist.Name,
                FolderPrefix = folderPrefix,
                TrackCount = playlist.TrackIds.Count,
                IsSelected = _viewModel.IsPlaylistFilterActive && _viewModel.SelectedPlaylistIds.Contains(playlist.Id),
            });
        }

        // With no filter active this assignment raises Checked, and the guard keeps that from
        // counting as a user choice.
        _suppressAllTracksEvent = true;
        AllTracksCheckBox.IsChecked = !_viewModel.IsPlaylistFilterActive;
        _suppressAllTracksEvent = false;

        UpdatePlaylistPopupCount();
        PlaylistPopup.IsOpen = true;
    }

    /// <summary>
    /// A user choice of "All tracks" clears every single-playlist selection, so the two modes never
    /// appear checked together.
    /// </summary>
    private void AllTracksCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressAllTracksEvent)
        {
            return;
        }

        foreach (PlaylistPickerItem item in _playlistItems)
        {
            item.IsSelected = false;
        }

        UpdatePlaylistPopupCount();
    }

    /// <summary>
    /// Forcing IsChecked back to true raises Checked again when the click had just unticked the
    /// box. Either way, a click on this box ends with every playlist cleared.
    /// </summary>
    private void AllTracksCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // "All tracks" cannot be deselected by clicking it again.
        AllTracksCheckBox.IsChecked = true;
    }

    /// <summary>
    /// When the click switches away from "All tracks", the clicked playlist becomes the only
    /// selection. Otherwise the two-way binding has already toggled that item, and only the count
    /// needs refreshing.
    /// </summary>
    private void PlaylistCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Tag is bound to the whole PlaylistPickerItem in the item template.
        if (sender is not CheckBox checkBox || checkBox.Tag is not PlaylistPickerItem item)
        {
            return;
        }

        if (AllTracksCheckBox.IsChecked == true)
        {
            foreach (PlaylistPickerItem otherItem in _playlistItems)
            {
                otherItem.IsSelected = otherItem.Id == item.Id;
            }

            // Setting false raises Unchecked, not Checked, but the guard is kept around every
            // programmatic assignment.
            _suppressAllTracksEvent = true;
            AllTracksCheckBox.IsChecked = false;
            _suppressAllTracksEvent = false;
        }

        UpdatePlaylistPopupCount();
    }

    /// <summary>
    /// With "All tracks" ticked, the count is the XML's total. Otherwise it sums the TrackCount of
    /// the selected playlists; for example, picks of 12 and 30 show "42 tracks".
    /// </summary>
    private void UpdatePlaylistPopupCount()
    {
        bool allTracksActive = AllTracksCheckBox.IsChecked == true;
        HashSet<Guid> selectedIds = _playlistItems.Where(i => i.IsSelected).Select(i => i.Id).ToHashSet();

        int count = allTracksActive
            ? _viewModel.XmlTotalTrackCount
            : _playlistItems.Where(i => selectedIds.Contains(i.Id)).Sum(i => i.TrackCount);

        PlaylistPopupCount.Text = allTracksActive
            ? Translations.L($"Alle {_viewModel.XmlTotalTrackCount} Tracks", $"All {_viewModel.XmlTotalTrackCount} tracks")
            : Translations.L($"{count} Tracks", $"{count} tracks");
    }

    /// <summary>
    /// StaysOpen is false, so clicking outside closes the popup. This is the one place the
    /// selection is committed, and an unticked "All tracks" turns the filter on with the chosen
    /// ids.
    /// </summary>
    private void PlaylistPopup_Closed(object? sender, EventArgs e)
    {
        bool allTracksActive = AllTracksCheckBox.IsChecked == true;
        IEnumerable<Guid> selectedIds = _playlistItems.Where(i => i.IsSelected).Select(i => i.Id);

        _viewModel.SetPlaylistFilter(!allTracksActive, selectedIds);
        PlaylistButton.Content = _viewModel.PlaylistButtonLabel;
        // The ToggleButton stays checked after the click that opened the popup, so it is reset
        // here to match the closed popup.
        PlaylistButton.IsChecked = false;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancelProcessing();
    }

    private async void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.UndoLastWriteAsync();
    }

    private void ReviewProblemsButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ResolveProblemFiles();
    }

    // -------- Problem resolution --------

    private void OnProblemsFound(IReadOnlyList<Models.MusicFile> problems)
    {
        // The window is owned by this view's window. ShowDialog blocks until the user closes it,
        // and ApplyResolvedAsync lets it apply fixes through the view model.
        var window = new ProblemResolutionWindow(problems)
        {
            Owner = Window.GetWindow(this),
            ApplyResolvedAsync = _viewModel.ApplyResolvedProblemFilesAsync,
        };

        window.ShowDialog();
    }

    // -------- State binding --------

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Properties not listed here are either shown through XAML bindings or not needed by this
        // screen.
        switch (e.PropertyName)
        {
            case nameof(AutoModeViewModel.Log):
                UpdateEmptyLogText();
                break;

            case nameof(AutoModeViewModel.IsRunning):
                UpdateRunningState();
                break;

            // Any of these can change the banner's text, buttons or colors, so the whole banner is
            // rebuilt.
            case nameof(AutoModeViewModel.IsFinished):
            case nameof(AutoModeViewModel.HasProblems):
            case nameof(AutoModeViewModel.CanUndo):
            case nameof(AutoModeViewModel.XmlBackupFilename):
                UpdateResultBanner();
                break;

            // All of these feed the progress panel, which is redrawn as a whole.
            case nameof(AutoModeViewModel.PhaseLabel):
            case nameof(AutoModeViewModel.CurrentFile):
            case nameof(AutoModeViewModel.Phase):
            case nameof(AutoModeViewModel.ProgressFraction):
            case nameof(AutoModeViewModel.OverallFraction):
                UpdateProgressVisibility();
                break;

            case nameof(AutoModeViewModel.PlaylistButtonLabel):
                PlaylistButton.Content = _viewModel.PlaylistButtonLabel;
                break;
        }
    }

    private void UpdateEmptyLogText()
    {
        bool isEmpty = _viewModel.Log.Count == 0;
        EmptyLogText.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
        LogItemsControl.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;

        // With no source chosen yet, the text asks the user to pick one. Otherwise it says the
        // screen is ready to start.
        EmptyLogText.Text = _viewModel.SourceLabel == null
            ? Translations.L(
                "Wähle ein Verzeichnis oder eine Rekordbox XML und starte die Verarbeitung.",
                "Choose a directory or a Rekordbox XML and start processing.")
            : Translations.L(
                "Bereit. Drücke \"Starten\" um die Verarbeitung zu beginnen.",
                "Ready. Press \"Start\" to begin processing.");
    }

    private void UpdateRunningState()
    {
        // Start and Cancel share the screen in turn, and source, playlist and subfolder changes
        // are locked while a run is active.
        StartButton.Visibility = _viewModel.IsRunning ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = _viewModel.IsRunning ? Visibility.Visible : Visibility.Collapsed;
        SelectDirectoryButton.IsEnabled = !_viewModel.IsRunning;
        SelectRekordboxButton.IsEnabled = !_viewModel.IsRunning;
        PlaylistButton.IsEnabled = !_viewModel.IsRunning;
        SubfoldersCheckBox.IsEnabled = !_viewModel.IsRunning;
    }

    private void UpdateProgressVisibility()
    {
        // The panel is shown during a run and stays visible after it finishes, so the final counts
        // remain on screen.
        bool visible = _viewModel.IsRunning || _viewModel.IsFinished;
        ProgressPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        ProgressCountText.Text = visible
            ? $"{_viewModel.ProgressCurrent} / {_viewModel.ProgressTotal}"
            : "";

        // Outer bar: whole run (preparation + processing).
        OverallProgressBar.Value = _viewModel.OverallFraction;

        // Inner group: label/count/current file/bar all describe the *current* phase.
        PhaseLabelText.Text = _viewModel.PhaseLabel;
        CurrentFileText.Text = _viewModel.CurrentFile;

        // Scanning and final write have no measurable total -> indeterminate animation.
        bool isIndeterminate = _viewModel.Phase == AutoModeViewModel.ProcessingPhase.Scanning
            || (_viewModel.ProgressTotal == 0 && _viewModel.Phase != AutoModeViewModel.ProcessingPhase.Done);

        // A zero total counts as unmeasurable only before Done. A finished run with a total of 0
        // keeps a determinate bar showing ProgressFraction.
        PhaseProgressBar.IsIndeterminate = isIndeterminate;

        // The value is left untouched while the bar is animating, and is only set once the total
        // is measurable.
        if (!isIndeterminate)
        {
            PhaseProgressBar.Value = _viewModel.ProgressFraction;
        }
    }

    private void UpdateResultBanner()
    {
        // The banner is hidden whenever no finished run exists, including while a new run is in
        // progress.
        if (!_viewModel.IsFinished)
        {
            ResultBanner.Visibility = Visibility.Collapsed;
            return;
        }

        ResultBanner.Visibility = Visibility.Visible;
        bool hasProblems = _viewModel.HasProblems;

        ResultTitleText.Text = hasProblems
            ? Translations.L("Verarbeitung abgeschlossen – mit Problemen", "Processing complete – with problems")
            : Translations.L("Verarbeitung erfolgreich abgeschlossen", "Processing completed successfully");

        ResultTitleText.Foreground = hasProblems
            ? Brushes.DarkOrange
            : Brushes.Green;

        ResultSubtitleText.Text = Translations.L(
            $"{_viewModel.UpdatedCount} aktualisiert · {_viewModel.SkippedCount} übersprungen · {_viewModel.ProblemCount} Probleme",
            $"{_viewModel.UpdatedCount} updated · {_viewModel.SkippedCount} skipped · {_viewModel.ProblemCount} problems");

        // The backup line only appears when the view model reports a backup file name. An empty or
        // null name collapses it.
        if (!string.IsNullOrEmpty(_viewModel.XmlBackupFilename))
        {
            ResultBackupText.Text = Translations.L(
                "Sicherung: " + _viewModel.XmlBackupFilename,
                "Backup: " + _viewModel.XmlBackupFilename);
            ResultBackupText.Visibility = Visibility.Visible;
        }
        else
        {
            ResultBackupText.Visibility = Visibility.Collapsed;
        }

        ReviewProblemsButton.Visibility = hasProblems ? Visibility.Visible : Visibility.Collapsed;
        ReviewProblemsButton.Content = Translations.L(
            $"{_viewModel.ProblemFiles.Count} Probleme überprüfen",
            $"Review {_viewModel.ProblemFiles.Count} problem(s)");

        // Undo is hidden during a run even when CanUndo is true.
        UndoButton.Visibility = _viewModel.CanUndo && !_viewModel.IsRunning
            ? Visibility.Visible
            : Visibility.Collapsed;

        // An alpha of 20 out of 255 gives a faint tint in the same color family as the title text.
        ResultBanner.Background = hasProblems
            ? new SolidColorBrush(Color.FromArgb(20, 255, 152, 0))
            : new SolidColorBrush(Color.FromArgb(20, 76, 175, 80));
    }

    private void ScrollLogToEnd()
    {
        // Queues the scroll on the dispatcher instead of running it inside the collection-change
        // notification.
        Dispatcher.InvokeAsync(() => LogScrollViewer.ScrollToBottom());
    }

    /// <summary>
    /// A playlist selectable in the playlist filter popup.
    /// </summary>
    private sealed class PlaylistPickerItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public required Guid Id { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Null for a playlist whose path has a single segment, so no folder line text is shown.
        /// </summary>
        public string? FolderPrefix { get; init; }
        public required int TrackCount { get; init; }

        /// <summary>
        /// PropertyChanged fires only on a real change. This lets the two-way-bound checkbox show
        /// selections that code changes, such as the clearing done by "All tracks".
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
