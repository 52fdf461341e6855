/*
 * Code-behind for the manual-mode screen: it owns its view model, binds the grid to its filtered
 * file list and translates view-model changes into control state that isn't data-bound, such as
 * column visibility, the select-all box, and counter and folder labels. Folder picks and dropped
 * paths go to the view model's async loaders. Grid clicks and the context menu open the year
 * editor or a status popup for a single row. When the view model raises ProblemsFound, it shows
 * the resolution dialog and hands that dialog the view model's apply method as a callback. Label
 * texts are set from code rather than XAML, so they can be re-applied whenever the language
 * changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Utilities;
using DJMusicTagger.App.ViewModels;
using DJMusicTagger.App.Views.Components;

namespace DJMusicTagger.App.Views;

public partial class ManualModeView : UserControl
{
    /// <summary>
    /// Created by the view itself and used as the DataContext, so every binding in the XAML
    /// resolves against this instance.
    /// </summary>
    private readonly ManualModeViewModel _viewModel = new();

    public ManualModeView()
    {
        // Must run before any named element is touched, because the column and button fields are
        // only assigned here.
        InitializeComponent();
        DataContext = _viewModel;
        // In WPF this only sets the arrow in the Title header; it does not sort the rows by
        // itself.
        TitleColumn.SortDirection = System.ComponentModel.ListSortDirection.Ascending;
        _viewModel.ProblemsFound += OnProblemsFound;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Both the full list and the filtered list are watched, because either can change which
        // rows the grid shows and so change the select-all state.
        _viewModel.Files.CollectionChanged += (_, _) => UpdateSelectAllCheckBoxState();
        _viewModel.FilteredFiles.CollectionChanged += (_, _) => UpdateSelectAllCheckBoxState();
        ApplyTranslations();
        Translations.LanguageChanged += ApplyTranslations;
        // PropertyChanged fires only on later changes, so the column is synced once here to match
        // the initial value.
        UpdateDecadeColumnVisibility();
    }

    private void UpdateDecadeColumnVisibility()
    {
        DecadeColumn.Visibility = _viewModel.ShowDecadeColumn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each label gets its German and English pair through Translations.L, and this method is
    /// re-run on every LanguageChanged event.
    /// </summary>
    private void ApplyTranslations()
    {
        SelectDirectoryButton.Content = Translations.L("Verzeichnis", "Directory");
        ScanButton.Content = Translations.L("Scannen", "Scan");
        SubfoldersCheckBox.Content = Translations.L("Unterordner", "Subfolders");
        ClearButton.Content = Translations.L("Liste leeren", "Clear List");
        StartLookupButton.Content = Translations.L("Ermittlung starten", "Start Lookup");
        UpdateSelectedButton.Content = Translations.L("Ausgewählte aktualisieren", "Update Selected");
        UndoButton.Content = Translations.L("Rückgängig", "Undo");
        CancelButton.Content = Translations.L("Abbrechen", "Cancel");
        SelectAllCheckBox.Content = Translations.L("Alle", "All");
        SearchPlaceholder.Text = Translations.L("Suchen…", "Search…");
        OnlyProblemsCheckBox.Content = Translations.L("Nur Probleme", "Problems Only");
        YearPresetAllItem.Content = Translations.L("Alle Jahre", "All Years");
        YearPresetSameItem.Content = Translations.L("Gleiches Jahr", "Same Year");
        YearPresetDifferentItem.Content = Translations.L("Abweichendes Jahr", "Different Year");
        EmptyHeadingText.Text = Translations.L("Keine Dateien geladen", "No Files Loaded");
        EmptySubtitleText.Text = Translations.L(
            "Verzeichnis über den Button oben wählen oder Dateien und Ordner hierher ziehen.",
            "Choose a directory using the button above, or drag files and folders here.");
        EmptyStateSelectButton.Content = Translations.L("Verzeichnis wählen", "Choose Directory");
        TitleColumn.Header = Translations.L("Titel", "Title");
        ArtistColumn.Header = Translations.L("Interpret", "Artist");
        AlbumColumn.Header = Translations.L("Album", "Album");
        YearColumn.Header = Translations.L("Jahr", "Year");
        DecadeColumn.Header = Translations.L("Jahrzehnt", "Decade");
        GenreColumn.Header = Translations.L("Genre", "Genre");
        FormatColumn.Header = Translations.L("Format", "Format");
        StatusColumn.Header = Translations.L("Status", "Status");
        AddedColumn.Header = Translations.L("Hinzugefügt", "Added");
        ModifiedColumn.Header = Translations.L("Geändert", "Modified");
        DirectoryColumn.Header = Translations.L("Verzeichnis", "Directory");
        EnterYearMenuItem.Header = Translations.L("Jahr manuell eingeben…", "Enter year manually…");
        ToggleSelectMenuItem.Header = Translations.L("Auswählen/Abwählen", "Select/Deselect");
        TotalLabel.Text = Translations.L("Gesamt:", "Total:");
        YearsFoundLabel.Text = Translations.L("Jahre gefunden:", "Years Found:");
        NotFoundLabel.Text = Translations.L("Nicht gefunden:", "Not Found:");
        SameYearLabel.Text = Translations.L("Gleiches Jahr:", "Same Year:");
        DifferentYearLabel.Text = Translations.L("Abweichend:", "Different:");
        GenreFoundLabel.Text = Translations.L("Genre erkannt:", "Genre Found:");
        UpdatedLabel.Text = Translations.L("Aktualisiert:", "Updated:");
        SkippedLabel.Text = Translations.L("Übersprungen:", "Skipped:");
        ErrorsLabel.Text = Translations.L("Fehler:", "Errors:");
        // These two texts embed counts in translated wording, so they are rebuilt here as well as
        // on their own property changes.
        UpdateProblemsButtonText();
        UpdateSelectedCountText();
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties with hand-set controls are handled; all other properties reach the view
        // through bindings.
        switch (e.PropertyName)
        {
            case nameof(ManualModeViewModel.ShowDecadeColumn):
                UpdateDecadeColumnVisibility();
                break;
            case nameof(ManualModeViewModel.ProblemFilesCount):
                UpdateProblemsButtonText();
                break;
            case nameof(ManualModeViewModel.SelectedCount):
                UpdateSelectedCountText();
                UpdateSelectAllCheckBoxState();
                break;
            case nameof(ManualModeViewModel.DirectoryPath):
                // The trailing separator is trimmed so GetFileName yields the last folder name;
                // for example "D:\Music\House\" shows "House" instead of an empty label.
                DirectoryLabelText.Text = Path.GetFileName(_viewModel.DirectoryPath.TrimEnd(Path.DirectorySeparatorChar));
                break;
        }
    }

    private void UpdateProblemsButtonText()
    {
        ProblemsButton.Content = Translations.L(
            $"{_viewModel.ProblemFilesCount} Problem(e)",
            $"{_viewModel.ProblemFilesCount} Problem(s)");
    }

    private void UpdateSelectedCountText()
    {
        // A count of zero clears the text instead of showing "0 selected".
        SelectedCountText.Text = _viewModel.SelectedCount > 0
            ? Translations.L($"{_viewModel.SelectedCount} ausgewählt", $"{_viewModel.SelectedCount} selected")
            : "";
    }

    /// <summary>
    /// Reads the grid's Items, so only rows that pass the current filter count. With no rows the
    /// box is disabled and unchecked. With some rows selected but not all, it shows unchecked.
    /// </summary>
    private void UpdateSelectAllCheckBoxState()
    {
        List<MusicFile> files = FilesDataGrid.Items.Cast<MusicFile>().ToList();
        SelectAllCheckBox.IsEnabled = files.Count > 0;
        SelectAllCheckBox.IsChecked = files.Count > 0 && files.All(f => f.IsSelected);
    }

    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // By the time Click fires, IsChecked already holds the new state, so this value is what
        // the user just chose.
        bool value = SelectAllCheckBox.IsChecked == true;
        // Only visible rows change; rows hidden by the search or filters keep their selection. The
        // rows are copied before the loop so it does not iterate the live view while setters run.
        foreach (MusicFile file in FilesDataGrid.Items.Cast<MusicFile>().ToList())
        {
            file.IsSelected = value;
        }
    }

    /// <summary>
    /// The empty-state button also uses this handler. If the dialog is cancelled, nothing is
    /// loaded.
    /// </summary>
    private async void SelectDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Translations.L("Verzeichnis wählen", "Choose Directory") };
        if (dialog.ShowDialog() == true)
        {
            await _viewModel.LoadDirectoryAsync(dialog.FolderName);
        }
    }

    private void ProblemsButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ResolveProblemFiles();
    }

    private async void UserControl_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        // Files and folders can be mixed in one drop, and the whole array goes to the view model
        // as is.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths)
        {
            return;
        }

        await _viewModel.AddPathsAsync(droppedPaths);
    }

    private void FilesDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FilesDataGrid.SelectedItem is not MusicFile file)
        {
            return;
        }

        // Double-click opens the editor only for rows whose year was not found; the context menu
        // item below opens it for any status.
        if (file.Status.Kind != ProcessingStatusKind.YearNotFound)
        {
            return;
        }

        OpenYearEditWindow(file);
    }

    private void EnterYearMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (FilesDataGrid.SelectedItem is not MusicFile file)
        {
            return;
        }

        OpenYearEditWindow(file);
    }

    private void ToggleSelectMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (FilesDataGrid.SelectedItem is not MusicFile file)
        {
            return;
        }

        file.IsSelected = !file.IsSelected;
    }

    private void FilesDataGrid_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Right-clicking on a row selects it as the datagrid's SelectedItem so the
        // context-menu commands operate on the same row that was right-clicked.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        if (source is DataGridRow row && row.Item is MusicFile file)
        {
            FilesDataGrid.SelectedItem = file;
        }
    }

    /// <summary>
    /// Holds the last status popup opened, so a new click can close it and at most one stays open.
    /// </summary>
    private System.Windows.Controls.Primitives.Popup? _statusPopup;

    private void StatusCell_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Ignores clicks on status cells the row marks as not clickable, which are also the cells
        // without the hand cursor and underline.
        if (sender is not FrameworkElement element || element.DataContext is not MusicFile file || !file.StatusIsClickable)
        {
            return;
        }

        if (_statusPopup is not null)
        {
            _statusPopup.IsOpen = false;
        }

        var textBlock = new TextBlock
        {
            Text = file.StatusDetailText,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280,
            Margin = new Thickness(10),
            Foreground = ThemeBrushes.Primary
        };

        var border = new Border
        {
            Background = ThemeBrushes.Surface,
            BorderBrush = ThemeBrushes.Stroke,
            BorderThickness = new Thickness(1),
            Child = textBlock
        };

        // StaysOpen = false makes the popup close when the user clicks anywhere outside it.
        _statusPopup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = element,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            Child = border,
            IsOpen = true
        };

        // Marks the mouse-up as handled so it does not bubble any further up the tree.
        e.Handled = true;
    }

    private void OpenYearEditWindow(MusicFile file)
    {
        // Setting the Owner keeps the dialog tied to the main window while it is open.
        var window = new YearEditWindow(file, null)
        {
            Owner = Window.GetWindow(this)
        };
        // Both a true dialog result and Confirmed are required before the year is stored through
        // the view model.
        if (window.ShowDialog() == true && window.Confirmed)
        {
            _viewModel.SetManualYear(file, window.SelectedYear);
        }
    }

    private void OnProblemsFound(IReadOnlyList<MusicFile> problems)
    {
        // The window gets the view model's apply method as a delegate, so resolved files are
        // written back without the window knowing the view model. ShowDialog blocks until the user
        // closes it.
        var window = new ProblemResolutionWindow(problems)
        {
            Owner = Window.GetWindow(this),
            ApplyResolvedAsync = _viewModel.ApplyResolvedProblemFilesAsync
        };
        window.ShowDialog();
    }
}
