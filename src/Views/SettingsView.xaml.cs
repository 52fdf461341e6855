/*
 * Backs the settings page by binding or copying its controls to the shared App.Settings object and
 * persisting most changes through App.Settings.Save(). ApplyTranslations fills every caption,
 * rebuilds the combo boxes and reloads the tab states from settings, and it reruns on each
 * language change, so each tab initializer has to tolerate running many times. The _isInitializing
 * flag is true from construction until the first Loaded event, so change handlers fired while
 * controls are filled update settings in memory without saving. Decade rules and genre mappings
 * are edited in grids, validated, merged from JSON files and exported. The Spotify and AI provider
 * connection tests and the model fetch run asynchronously with their buttons disabled.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Navigation;
using System.Windows.Media;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.License;
using DJMusicTagger.App.Utilities;
using Microsoft.Win32;

namespace DJMusicTagger.App.Views;

public partial class SettingsView : UserControl
{
    // Stable keys for the remembered tab selection, in tab order.
    private static readonly string[] SettingsTabKeys =
        ["search-replace", "data-sources", "ai-provider", "processing", "appearance", "info"];

    /// <summary>
    /// Everything in this constructor runs while _isInitializing is still true, because its field
    /// initializer runs before this body. So the Checked, SelectionChanged and ValueChanged
    /// handlers fired by the assignments below update App.Settings in memory but skip Save().
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        // The XAML bindings (IsChecked, Text, the decade grid's ItemsSource) resolve against the
        // shared settings object, so editing those controls writes straight into App.Settings and
        // the handlers only persist it.
        DataContext = App.Settings;

        // The debug checkbox has no binding and uses Click instead of Checked, so its initial
        // state is copied in here and only a user click writes it back.
        DebugLoggingCheckBox.IsChecked = App.Settings.DebugLogging;
        DebugLogButtonsPanel.Visibility = App.Settings.DebugLogging ? Visibility.Visible : Visibility.Collapsed;

        ApplyTranslations();
        // On every language change the whole view is rebuilt by ApplyTranslations, not just the
        // tab headers. The Info tab's license text is refreshed whenever LicenseManager raises its
        // event, and on each Loaded for changes made while the view was unloaded. Both static
        // events are held only while the view is loaded (the tab control unloads it when another
        // tab is chosen), so a dropped view is not kept alive by them; removing first keeps a
        // repeated Loaded from subscribing twice.
        Loaded += (_, _) =>
        {
            Translations.LanguageChanged -= ApplyTranslations;
            Translations.LanguageChanged += ApplyTranslations;
            LicenseManager.LicenseStateChanged -= RefreshLicenseStatus;
            LicenseManager.LicenseStateChanged += RefreshLicenseStatus;
            RefreshLicenseStatus();
        };
        Unloaded += (_, _) =>
        {
            Translations.LanguageChanged -= ApplyTranslations;
            LicenseManager.LicenseStateChanged -= RefreshLicenseStatus;
        };

        // An unknown or empty stored key gives -1, which falls back to the first tab; for example,
        // a stored "processing" selects index 3.
        var tabIndex = Array.IndexOf(SettingsTabKeys, App.Settings.SelectedTab);
        SettingsTabControl.SelectedIndex = tabIndex >= 0 ? tabIndex : 0;

        // Controls use _isInitializing to skip Settings.Save() during startup.
        Loaded += (_, _) => _isInitializing = false;

        // Deliberately NOT gated behind _isInitializing.
        _ = FetchModelsForCurrentProviderAsync();
    }

    /// <summary>
    /// Stores the open tab as its key from SettingsTabKeys, which must list the keys in the same
    /// order as the TabItems in the XAML, or the wrong tab is remembered.
    /// </summary>
    private void SettingsTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        // Only the tab control itself should overwrite this, not SelectionChanged events bubbling up
        // from the ComboBoxes nested inside the tabs.
        if (e.Source != SettingsTabControl) return;

        var index = SettingsTabControl.SelectedIndex;
        // Guards against -1 (no tab selected) and against the XAML having more tabs than there are
        // keys.
        if (index < 0 || index >= SettingsTabKeys.Length) return;

        App.Settings.SelectedTab = SettingsTabKeys[index];
        App.Settings.Save();
    }

    /// <summary>
    /// Applies German/English to all labels; runs again whenever the language changes.
    /// </summary>
    private void ApplyTranslations()
    {
        SearchReplaceTab.Header = Translations.L("Suchen/Ersetzen", "Search/Replace");
        DataSourcesTab.Header = Translations.L("Datenquellen", "Data Sources");
        AiProviderTab.Header = Translations.L("KI-Anbieter", "AI Provider");
        ProcessingTab.Header = Translations.L("Verarbeitung", "Processing");
        AppearanceTab.Header = Translations.L("Darstellung", "Appearance");
        InfoTab.Header = Translations.L("Info", "Info");

        // The tab initializers both translate and reload their controls from App.Settings, so a
        // language switch also rebuilds the remix, mashup and provider combo boxes and re-applies
        // slider and radio states from the stored values.
        InitializeSearchReplaceTab();
        ValidateDecadeRules(); // re-runs to re-translate any already-generated inline issue messages
        InitializeDataSourcesTab();
        InitializeAiProviderTab();
        InitializeProcessingTab();
        InitializeAppearanceTab();

        AppNameText.Text = "DJ Music Tagger";

        // ToString(3) keeps the first three version components, and the fourth (Revision) is shown
        // separately as the build number; without a version both fall back to zeros.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var versionString = version?.ToString(3) ?? "0.0.0";
        VersionText.Text = Translations.L($"Version {versionString}", $"Version {versionString}");
        BuildText.Text = Translations.L($"Build {version?.Revision ?? 0}", $"Build {version?.Revision ?? 0}");
        LicenseSectionHeading.Text = Translations.L("Lizenz", "License");

        DebugSectionHeading.Text = "Debug";
        DebugLoggingCheckBox.Content = Translations.L("Debug-Log aktivieren", "Enable Debug Log");
        DebugLoggingHint.Text = Translations.L(
            "Schreibt ein detailliertes Log unter %AppData%\\DJMusicTagger\\DJMusicTagger_debug.log. " +
            "Nur bei Problemen aktivieren.",
            "Writes a detailed log to %AppData%\\DJMusicTagger\\DJMusicTagger_debug.log. " +
            "Only enable when troubleshooting.");
        OpenLogButton.Content = Translations.L("Log-Datei öffnen", "Open Log File");
        ClearLogButton.Content = Translations.L("Log löschen", "Clear Log");
        ShowDisclaimerButton.Content = Translations.L("Haftungsausschluss anzeigen", "Show Disclaimer");
        // Each hyperlink's text is cleared before adding, otherwise every language change would
        // append another caption to the same link.
        MusicBrainzWebsiteLink.Inlines.Clear();
        MusicBrainzWebsiteLink.Inlines.Add(Translations.L("MusicBrainz Website", "MusicBrainz Website"));
        MusicBrainzDocsLink.Inlines.Clear();
        MusicBrainzDocsLink.Inlines.Add(Translations.L("MusicBrainz API Dokumentation", "MusicBrainz API Documentation"));
        LastFmWebsiteLink.Inlines.Clear();
        LastFmWebsiteLink.Inlines.Add(Translations.L("Last.fm Website", "Last.fm Website"));
        LastFmDocsLink.Inlines.Clear();
        LastFmDocsLink.Inlines.Add(Translations.L("Last.fm API Dokumentation", "Last.fm API Documentation"));
        LastFmCreateKeyLink.Inlines.Clear();
        LastFmCreateKeyLink.Inlines.Add(Translations.L("Last.fm API-Schlüssel erstellen", "Create Last.fm API Key"));
        SpotifyDashboardLink.Inlines.Clear();
        SpotifyDashboardLink.Inlines.Add(Translations.L("Spotify Developer Dashboard", "Spotify Developer Dashboard"));
        SpotifyDocsLink.Inlines.Clear();
        SpotifyDocsLink.Inlines.Add(Translations.L("Spotify API Dokumentation", "Spotify API Documentation"));
        DiscogsWebsiteLink.Inlines.Clear();
        DiscogsWebsiteLink.Inlines.Add(Translations.L("Discogs Website", "Discogs Website"));
        DiscogsDocsLink.Inlines.Clear();
        DiscogsDocsLink.Inlines.Add(Translations.L("Discogs API Dokumentation", "Discogs API Documentation"));

        // Runs last, so the license text follows the language switch as well.
        RefreshLicenseStatus();
    }

    /// <summary>
    /// The NavigateUri values come from the XAML; with UseShellExecute the URI opens in the
    /// system's default handler. Setting Handled stops the routed event from travelling further up
    /// the tree, including when starting the handler fails.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // swallow - no browser available is not a crash-worthy condition for a help link
        }
        e.Handled = true;
    }

    /// <summary>
    /// Not gated by _isInitializing because Click fires only on user interaction. The setting is
    /// saved, the shared logger is switched on or off immediately, and the log buttons are shown
    /// only while logging is on.
    /// </summary>
    private void DebugLoggingCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var enabled = DebugLoggingCheckBox.IsChecked == true;
        App.Settings.DebugLogging = enabled;
        App.Settings.Save();
        DebugLogger.Shared.SetEnabled(enabled);
        DebugLogButtonsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the log file in whatever program the shell associates with it; a failure to
            // start, such as a missing file, is shown in a message box instead of escaping the
            // handler.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(DebugLogger.Shared.LogFilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Translations.L("Log-Datei konnte nicht geöffnet werden: " + ex.Message, "Could not open log file: " + ex.Message),
                Translations.L("Fehler", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing is left entirely to the shared logger; no confirmation is asked.
        DebugLogger.Shared.ClearLog();
    }

    /// <summary>
    /// True from construction until the control's first Loaded event, and never set back to true.
    /// So later reruns of ApplyTranslations, which reselect combo box items, do reach Save()
    /// through the selection handlers.
    /// </summary>
    private bool _isInitializing = true;

    // MARK: Suchen/Ersetzen tab
    private void InitializeSearchReplaceTab()
    {
        WriteDecadeToGenreCheckBox.Content = Translations.L("Jahrzehnt ins Genre-Tag schreiben", "Write decade to Genre tag");
        WriteDecadeToGenreHint.Text = Translations.L(
            "Wenn deaktiviert, wird das Jahrzehnt-Label nicht ans Genre angehängt. Jahr- und Genre-Ermittlung laufen trotzdem.",
            "When disabled, the decade label isn't appended to the genre. Year and genre lookup still run.");
        OverwriteExistingYearCheckBox.Content = Translations.L("Vorhandenes Jahr-Tag überschreiben", "Overwrite existing Year tag");
        OverwriteExistingYearHint.Text = Translations.L(
            "Wenn deaktiviert, bleibt ein vorhandenes Jahr-Tag unverändert — auch wenn eine Quelle ein abweichendes Jahr ermittelt hat. Ist noch kein Jahr vorhanden, wird es immer eingetragen.",
            "When disabled, an existing Year tag stays unchanged — even if a source found a different year. " +
            "If no year is present yet, it is always written.");

        RemixModeLabel.Text = Translations.L("Remix- und Remaster-Erkennung", "Remix & Remaster Detection");
        // Clearing the items drops the selection, and the SelectionChanged handler returns early
        // on a null item, so the stored mode is untouched until SelectedIndex is set below.
        RemixModeComboBox.Items.Clear();
        RemixModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Aus (Remix-Jahr im Tag und Genre)", "Off (remix year in tag and genre)"), Tag = RemixYearMode.RemixYear });
        RemixModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Original-Jahr im Tag, Original-Jahrzehnt im Genre", "Original year in tag, original decade in genre"), Tag = RemixYearMode.OriginalYear });
        RemixModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Remix-Jahr im Tag, Original-Jahrzehnt im Genre", "Remix year in tag, original decade in genre"), Tag = RemixYearMode.OriginalDecadeOnly });
        // The index must match the order the items were added above. Any unlisted mode falls back
        // to index 0, which the selection handler then writes back to settings as RemixYear.
        RemixModeComboBox.SelectedIndex = App.Settings.RemixYearMode switch
        {
            RemixYearMode.OriginalYear => 1,
            RemixYearMode.OriginalDecadeOnly => 2,
            _ => 0,
        };
        UpdateRemixModeExample();

        MashupModeLabel.Text = Translations.L("Mashup-Jahr", "Mashup year");
        MashupModeComboBox.Items.Clear();
        MashupModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Jüngeres Jahr (Standard)", "Younger year (default)"), Tag = MashupYearMode.Younger });
        MashupModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Älteres Jahr", "Older year"), Tag = MashupYearMode.Older });
        MashupModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Jahr des ersten Songs", "Year of the first song"), Tag = MashupYearMode.First });
        MashupModeComboBox.Items.Add(new ComboBoxItem { Content = Translations.L("Aus (Problem-Dialog)", "Off (problem dialog)"), Tag = MashupYearMode.Off });
        // Uses the same index-to-item mapping as the Add calls above; an unlisted value selects
        // Younger, and the selection handler stores Younger.
        MashupModeComboBox.SelectedIndex = App.Settings.MashupYearMode switch
        {
            MashupYearMode.Older => 1,
            MashupYearMode.First => 2,
            MashupYearMode.Off => 3,
            _ => 0,
        };
        MashupModeHint.Text = Translations.L(
            "Mashups wie \"A vs B\" werden pro Song gesucht. Das Jahr wird nur geschrieben, wenn für ALLE Teile eines gefunden wurde.",
            "Mashups like \"A vs B\" are looked up per song. The year is only written if ALL parts have one.");

        FromColumn.Header = Translations.L("Von", "From");
        ToColumn.Header = Translations.L("Bis", "To");
        LabelColumn.Header = Translations.L("Bezeichnung", "Label");
        AddDecadeRuleButton.Content = Translations.L("Hinzufügen", "Add");
        ExportDecadeRulesButton.Content = Translations.L("Exportieren", "Export");
        ImportDecadeRulesButton.Content = Translations.L("Importieren", "Import");
        RestoreDefaultsButton.Content = Translations.L("Standard wiederherstellen", "Restore Defaults");

        EnableGenreLookupCheckBox.Content = Translations.L("Genre ermitteln", "Look Up Genre");
        GenreOverwriteExistingCheckBox.Content = Translations.L("Vorhandenes Genre überschreiben", "Overwrite Existing Genre");
        ApplyGenreMappingsCheckBox.Content = Translations.L("Genre-Zuordnungen anwenden", "Apply Genre Mappings");
        ApplyGenreMappingsHint.Text = Translations.L(
            "Wandelt ein ermitteltes Genre in eine einheitliche Schreibweise um (z.B. \"tech house\" -> \"Tech House\"), bevor es geschrieben wird.",
            "Converts a looked-up genre into a consistent spelling (e.g. \"tech house\" -> \"Tech House\") before it is written.");
        AutoAddGenreMappingsCheckBox.Content = Translations.L("Neue Genres automatisch zuordnen", "Auto-Add New Genres");
        AutoAddGenreMappingsHint.Text = Translations.L(
            "Ein ermitteltes Genre ohne passende Zuordnung wird automatisch mit großgeschriebenem Anfangsbuchstaben zur Liste hinzugefügt.",
            "A looked-up genre without a matching mapping is automatically added to the list, capitalized.");
        GenreMappingsHeading.Text = Translations.L("Genre-Zuordnungen", "Genre Mappings");
        GenreMappingSearchPlaceholder.Text = Translations.L("Zuordnungen durchsuchen…", "Search mappings…");
        GenreSourceColumn.Header = Translations.L("Erkanntes Genre", "Detected Genre");
        GenreTargetColumn.Header = Translations.L("Geschriebenes Genre", "Written Genre");
        AddGenreMappingButton.Content = Translations.L("Hinzufügen", "Add");
        ExportGenreMappingsButton.Content = Translations.L("Exportieren", "Export");
        ImportGenreMappingsButton.Content = Translations.L("Importieren", "Import");
        RestoreGenreMappingDefaultsButton.Content = Translations.L("Standard wiederherstellen", "Restore Defaults");

        // GetDefaultView returns the collection's shared default view, so rerunning this on a
        // language change reinstalls the same filter on the same view rather than creating a
        // second one.
        _genreMappingsView = CollectionViewSource.GetDefaultView(App.Settings.GenreMappings);
        _genreMappingsView.Filter = GenreMappingFilter;
        GenreMappingsDataGrid.ItemsSource = _genreMappingsView;
        UpdateGenreFooterText();
        UpdateGenreSectionVisibility();
    }

    /// <summary>
    /// The filtered view behind the genre mappings grid. InitializeSearchReplaceTab sets it during
    /// construction, before any search text can be typed, which the null-forgiving use in the
    /// search handler relies on.
    /// </summary>
    private System.ComponentModel.ICollectionView? _genreMappingsView;

    /// <summary>
    /// Chooses one of three hints. With lookup off it names the sources; with overwrite on it says
    /// existing genres are replaced; otherwise it explains the append behaviour with an example.
    /// </summary>
    private void UpdateGenreFooterText()
    {
        if (!App.Settings.EnableGenreLookup)
            GenreOverwriteExistingHint.Text = Translations.L(
                "Genre wird über MusicBrainz, Last.fm oder den KI-Anbieter ermittelt und ins Tag geschrieben.",
                "Genre is determined via MusicBrainz, Last.fm, or the AI provider and written to the tag.");
        else if (App.Settings.GenreOverwriteExisting)
            GenreOverwriteExistingHint.Text = Translations.L(
                "Vorhandene Genre-Tags werden durch das ermittelte Genre ersetzt.",
                "Existing genre tags will be replaced by the determined genre.");
        else
            GenreOverwriteExistingHint.Text = Translations.L(
                "Ermitteltes Genre wird an das vorhandene angehängt " +
                "(z.B. \"NDW\" + \"Darkwave\" -> \"NDW Darkwave 80er\"). Bei leerem Tag wird das ermittelte Genre direkt verwendet.",
                "The looked-up genre is appended to the existing one " +
                "(e.g. \"NDW\" + \"Darkwave\" -> \"NDW Darkwave 80s\"). If the tag is empty, the looked-up genre is used directly.");
    }

    /// <summary>
    /// Hides/shows genre-related controls depending on the master toggle and conditional child toggles.
    /// </summary>
    private void UpdateGenreSectionVisibility()
    {
        // All details under the master toggle share one visibility, and the auto-add option
        // additionally needs mappings to be applied. For example, lookup on with mappings off
        // hides only the auto-add checkbox and its hint.
        var detailsVisibility = App.Settings.EnableGenreLookup ? Visibility.Visible : Visibility.Collapsed;
        GenreOverwriteExistingCheckBox.Visibility = detailsVisibility;
        ApplyGenreMappingsCheckBox.Visibility = detailsVisibility;
        ApplyGenreMappingsHint.Visibility = detailsVisibility;
        GenreMappingsHeading.Visibility = detailsVisibility;
        GenreMappingSearchGrid.Visibility = detailsVisibility;
        GenreMappingsDataGrid.Visibility = detailsVisibility;
        GenreMappingButtonsPanel.Visibility = detailsVisibility;

        var autoAddVisibility = App.Settings.EnableGenreLookup && App.Settings.ApplyGenreMappings
            ? Visibility.Visible
            : Visibility.Collapsed;
        AutoAddGenreMappingsCheckBox.Visibility = autoAddVisibility;
        AutoAddGenreMappingsHint.Visibility = autoAddVisibility;
    }

    private void EnableGenreLookupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateGenreFooterText();
        UpdateGenreSectionVisibility();
        // Visibility and hint text update even during initialization, so the first render matches
        // the stored settings; only the save is skipped.
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void ApplyGenreMappingsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Only visibility depends on this toggle; the footer hint does not.
        UpdateGenreSectionVisibility();
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void GenreOverwriteExistingCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // The overwrite toggle changes only the footer hint, not which controls are visible.
        UpdateGenreFooterText();
        if (_isInitializing) return;
        App.Settings.Save();
    }

    /// <summary>
    /// Filter predicate for the mappings view. An empty search box shows every row; otherwise a row
    /// stays when its detected or written genre contains the text, ignoring case, so "house" keeps
    /// a "Tech House" row. Items that are not mappings are hidden only while searching.
    /// </summary>
    private bool GenreMappingFilter(object obj)
    {
        if (GenreMappingSearchBox.Text.Length == 0) return true;
        if (obj is not GenreMapping mapping) return false;
        var query = GenreMappingSearchBox.Text;
        return mapping.Source.Contains(query, StringComparison.OrdinalIgnoreCase)
            || mapping.Target.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private void GenreMappingSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        GenreMappingSearchPlaceholder.Visibility = GenreMappingSearchBox.Text.Length == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The view does not watch the search box, so it has to be told to re-run the filter on
        // every keystroke.
        _genreMappingsView!.Refresh();
    }

    private void AddGenreMappingButton_Click(object sender, RoutedEventArgs e)
    {
        // Adds a blank row for the user to fill in directly in the grid; it is saved immediately,
        // still blank.
        App.Settings.GenreMappings.Add(new GenreMapping("", ""));
        App.Settings.Save();
    }

    private void RemoveGenreMappingButton_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag is bound to its row item, so this pattern both fetches the
        // mapping and ignores clicks from any other sender.
        if (sender is not Button { Tag: GenreMapping mapping }) return;
        App.Settings.GenreMappings.Remove(mapping);
        App.Settings.Save();
    }

    private void RestoreGenreMappingDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        // Replaces the whole list, discarding mappings the user added, instead of merging the way
        // import does.
        App.Settings.GenreMappings.Clear();
        foreach (var mapping in GenreMapping.Defaults)
            App.Settings.GenreMappings.Add(mapping);
        App.Settings.Save();
    }

    private void GenreMappingsDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // The View is showing the current in-cell edit text, but the row's binding source doesn't pick up
        // the changes until after this event returns, so we save asynchronously.
        Dispatcher.BeginInvoke(new Action(() => App.Settings.Save()));
    }

    private void ExportGenreMappingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Copies into a plain export type, so the file holds only source and target per entry plus
        // a format version, written in camelCase by ExportJsonOptions.
        var data = new GenreMappingExportFormat
        {
            Mappings = App.Settings.GenreMappings
                .Select(m => new GenreMappingExportFormat.Entry { Source = m.Source, Target = m.Target })
                .ToList(),
        };
        // The suggested file name follows the current UI language.
        ExportJson(data, Translations.L("Genre-Zuordnungen.json", "Genre-Mappings.json"));
    }

    private void ImportGenreMappingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Null means one of three things: the dialog was cancelled, the file failed to read or
        // parse (already reported by ImportJson), or the file held a JSON null. In every case the
        // list is left untouched.
        var imported = ImportJson<GenreMappingExportFormat>();
        if (imported is null) return;

        // Merge without duplicating Source values, so re-importing the same file is a no-op.
        // Comparison is case-insensitive so "Tech House" doesn't duplicate "tech house".
        var existingSources = App.Settings.GenreMappings.Select(m => m.Source.ToLowerInvariant()).ToHashSet();
        // For example, an existing "tech house" plus imported "Tech House" and "Deep House" adds
        // only Deep House, and the message reports 1. New entries are appended at the end, not
        // sorted.
        var added = imported.Mappings
            .Where(m => !existingSources.Contains(m.Source.ToLowerInvariant()))
            .Select(m => new GenreMapping(m.Source, m.Target))
            .ToList();
        foreach (var mapping in added)
            App.Settings.GenreMappings.Add(mapping);
        App.Settings.Save();
        GenreMappingImportResultText.Text = Translations.L($"✓ {added.Count} neue Zuordnung(en) importiert",
            $"✓ {added.Count} new mapping(s) imported");
        GenreMappingImportResultText.Foreground = System.Windows.Media.Brushes.Green;
    }

    private void ExportDecadeRulesButton_Click(object sender, RoutedEventArgs e)
    {
        // Same export shape as the genre mappings: from, to and label per rule, plus a version
        // number.
        var data = new DecadeRuleExportFormat
        {
            Rules = App.Settings.DecadeRules
                .Select(r => new DecadeRuleExportFormat.Entry { From = r.From, To = r.To, Label = r.Label })
                .ToList(),
        };
        ExportJson(data, Translations.L("Jahrzehnte-Regeln.json", "Decade-Rules.json"));
    }

    private void ImportDecadeRulesButton_Click(object sender, RoutedEventArgs e)
    {
        var imported = ImportJson<DecadeRuleExportFormat>();
        if (imported is null) return;

        // Merge, not replace: add rules whose "From" isn't already present, so importing the same file (or
        // a subset) doesn't wipe anything.
        var existingFroms = App.Settings.DecadeRules.Select(r => r.From).ToHashSet();
        // For example, with existing rules starting at 1980 and 1990, importing 1990–1999 and
        // 2000–2009 adds only the 2000 rule, even if the imported 1990 rule has a different label
        // or end year.
        var added = imported.Rules
            .Where(r => !existingFroms.Contains(r.From))
            .Select(r => new DecadeRule { From = r.From, To = r.To, Label = r.Label })
            .ToList();
        foreach (var rule in added)
            App.Settings.DecadeRules.Add(rule);

        // Rebuilds the collection in ascending From order, so the bound grid lists rules by year;
        // clearing and re-adding keeps the same rule instances.
        var sorted = App.Settings.DecadeRules.OrderBy(r => r.From).ToList();
        App.Settings.DecadeRules.Clear();
        foreach (var rule in sorted)
            App.Settings.DecadeRules.Add(rule);

        App.Settings.Save();
        DecadeRuleImportResultText.Text = Translations.L($"✓ {added.Count} neue Regel(n) importiert",
            $"✓ {added.Count} new rule(s) imported");
        DecadeRuleImportResultText.Foreground = System.Windows.Media.Brushes.Green;
        // Re-validates because merged rules can overlap or leave gaps. For example, an imported
        // 1995–2004 next to an existing 2000–2009 is added and flagged, not rejected.
        ValidateDecadeRules();
    }

    /// <summary>
    /// Shared by export and import so property names round-trip. A rule file looks like
    /// {"rules":[{"from":1980,"to":1989,"label":"80s"}],"version":1}, and the same camelCase policy
    /// maps those names back on read.
    /// </summary>
    private static readonly JsonSerializerOptions ExportJsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Cancelling the dialog writes nothing. Serialization or write errors are shown in a message
    /// box, and File.WriteAllText replaces any existing file at the chosen path.
    /// </summary>
    private static void ExportJson<T>(T data, string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            Filter = "JSON (*.json)|*.json",
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var json = JsonSerializer.Serialize(data, ExportJsonOptions);
            File.WriteAllText(dialog.FileName, json);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Translations.L("Export fehlgeschlagen: " + ex.Message, "Export failed: " + ex.Message),
                            Translations.L("Fehler", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns null in four cases: a cancelled dialog, an unreadable or malformed file, or JSON
    /// lacking a required property such as rules or mappings (System.Text.Json enforces required
    /// members). Errors are shown to the user before returning.
    /// </summary>
    private static T? ImportJson<T>() where T : class
    {
        var dialog = new OpenFileDialog { Filter = "JSON (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return null;

        try
        {
            var json = File.ReadAllText(dialog.FileName);
            return JsonSerializer.Deserialize<T>(json, ExportJsonOptions);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Translations.L("Import fehlgeschlagen: " + ex.Message, "Import failed: " + ex.Message),
                            Translations.L("Fehler", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }

    private void AddDecadeRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The new rule starts one year after the highest end year and spans ten years. Rules
        // ending 2009 and 2019 give 2020–2029; with no rules the fallback of 2029 gives 2030–2039.
        // The label starts empty for the user to fill in.
        var maxTo = App.Settings.DecadeRules.Count > 0 ? App.Settings.DecadeRules.Max(r => r.To) : 2029;
        App.Settings.DecadeRules.Add(new DecadeRule { From = maxTo + 1, To = maxTo + 10, Label = "" });
        // Re-sorted by From in the same way as the import, so the new row appears in year order in
        // the grid.
        var sorted = App.Settings.DecadeRules.OrderBy(r => r.From).ToList();
        App.Settings.DecadeRules.Clear();
        foreach (var rule in sorted)
            App.Settings.DecadeRules.Add(rule);
        App.Settings.Save();
        ValidateDecadeRules();
    }

    private void RemoveDecadeRuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the row's rule, bound in the XAML cell template.
        if (sender is not Button { Tag: DecadeRule rule }) return;
        App.Settings.DecadeRules.Remove(rule);
        App.Settings.Save();
        // Validation afterwards matters: removing a middle rule turns the boundary between its
        // neighbours into a reported gap.
        ValidateDecadeRules();
    }

    private void RestoreDefaultsButton_Click(object sender, RoutedEventArgs e)
    {
        // Each default is copied into a fresh DecadeRule, so grid edits and IsInvalid flags land
        // on the copies and DecadeRule.Defaults stays as it was.
        App.Settings.DecadeRules.Clear();
        foreach (var rule in DecadeRule.Defaults)
            App.Settings.DecadeRules.Add(new DecadeRule { From = rule.From, To = rule.To, Label = rule.Label });
        App.Settings.Save();
        ValidateDecadeRules();
    }

    private void DecadeRulesDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Same async pattern as the genre mappings DataGrid - see comment there.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            App.Settings.Save();
            // Validation also waits for the committed value; run synchronously, it would check the
            // number from before the edit.
            ValidateDecadeRules();
        }));
    }

    /// <summary>
    /// Checks rules in ascending From order, comparing each only with its immediate successor. From
    /// above To is invalid, an end year reaching the next start is an overlap, and a hole between
    /// them is a gap. Invalid and overlapping rows get IsInvalid, which the XAML row trigger paints
    /// red; gaps only produce a message.
    /// </summary>
    private void ValidateDecadeRules()
    {
        // Flags are reset first because each run recomputes them from scratch; a rule fixed by an
        // edit would otherwise stay red.
        foreach (var rule in App.Settings.DecadeRules)
            rule.IsInvalid = false;

        // Sorts a copy, so validation never reorders the bound collection; a grid edit that
        // changes From is still checked in year order even though the grid keeps its current row
        // order.
        var sorted = App.Settings.DecadeRules.OrderBy(r => r.From).ToList();
        var issues = new List<string>();

        for (var i = 0; i < sorted.Count; i++)
        {
            var rule = sorted[i];
            // For example, From 1999 with To 1990 is reported as invalid, but the rule is still
            // compared with the next one below.
            if (rule.From > rule.To)
            {
                issues.Add(Translations.L(
                    $"Ungültig: \"{rule.Label}\" – Von ({rule.From}) ist größer als Bis ({rule.To})",
                    $"Invalid: \"{rule.Label}\" – From ({rule.From}) is greater than To ({rule.To})"));
                rule.IsInvalid = true;
            }

            // The last rule has no successor to compare with.
            if (i >= sorted.Count - 1) continue;
            var next = sorted[i + 1];
            // For example, 1980–1990 followed by 1990–1999 overlaps (1990 >= 1990) and flags both
            // rows, while 1980–1989 followed by 1990–1999 is contiguous and reports nothing.
            if (rule.To >= next.From)
            {
                issues.Add(Translations.L(
                    $"Überschneidung: \"{rule.Label}\" ({rule.From}–{rule.To}) und \"{next.Label}\" ({next.From}–{next.To})",
                    $"Overlap: \"{rule.Label}\" ({rule.From}–{rule.To}) and \"{next.Label}\" ({next.From}–{next.To})"));
                rule.IsInvalid = true;
                next.IsInvalid = true;
            }
            else if (rule.To + 1 < next.From)
            {
                // For example, 1980–1989 followed by 1995–1999 reports years 1990 to 1994 as
                // uncovered.
                issues.Add(Translations.L(
                    $"Lücke: Jahre {rule.To + 1} bis {next.From - 1} sind keiner Regel zugeordnet",
                    $"Gap: years {rule.To + 1} to {next.From - 1} are not covered by any rule"));
            }
        }

        // A new list each time replaces the ItemsControl's contents; an empty list clears earlier
        // messages.
        RuleIssuesList.ItemsSource = issues;
    }

    // MARK: Datenquellen tab
    private void InitializeDataSourcesTab()
    {
        DataSourcesGeneralHeading.Text = Translations.L("Allgemein", "General");
        UseExistingYearTagCheckBox.Content = Translations.L("Vorhandenes Jahr-Tag nutzen", "Use Existing Year Tag");
        UseExistingYearTagHint.Text = Translations.L(
            "Ein bereits vorhandenes, plausibles Jahr-Tag wird direkt übernommen, ohne externe Quellen zu befragen. " +
            "Achtung bei DJ-Pool-Dateien: dort ist das Tag oft das Jahr des Edits, nicht des Originals (Stichprobe: 26 % mit falschem Jahrzehnt).",
            "An existing, plausible Year tag is used directly, without querying external sources. " +
            "Careful with DJ-pool files: the tag is often the edit's year, not the original's (sample: 26% wrong decade).");

        DataSourcesNoKeyHeading.Text = Translations.L("Kein API-Schlüssel erforderlich", "No API Key Required");
        UseMusicBrainzCheckBox.Content = Translations.L("MusicBrainz", "MusicBrainz");
        UseMusicBrainzHint.Text = Translations.L(
            "Kostenlos, kein API-Key nötig. Liefert Jahr und Genre in einem Aufruf.",
            "Free, no API key needed. Provides year and genre in a single call.");
        UseWikidataCheckBox.Content = Translations.L("Wikidata", "Wikidata");
        UseWikidataHint.Text = Translations.L(
            "Kostenlos, kein Key. Korrigiert zu späte Jahre (z.B. Sampler-Jahre) bekannter Songs und " +
            "dient als Rückfall, wenn sonst nichts gefunden wird.",
            "Free, no key. Corrects too-late years (e.g. compilation years) of well-known songs and " +
            "serves as a fallback when nothing else is found.");
        UseDiscogsCheckBox.Content = Translations.L("Discogs", "Discogs");
        UseDiscogsHint.Text = Translations.L(
            "Stark für elektronische Subgenres (z.B. \"Tech House\", \"Deep House\"). Kein eigener API-Key nötig.",
            "Strong for electronic subgenres (e.g. \"Tech House\", \"Deep House\"). No own API key needed.");
        UseShazamCheckBox.Content = Translations.L("Shazam (noch nicht verfügbar)", "Shazam (not yet available)");
        UseShazamHint.Text = Translations.L(
            "Audio-Fingerprinting als letzter Fallback.",
            "Audio fingerprinting as a last-resort fallback.");
        // The Shazam option is disabled here and on every re-translation, though its binding still
        // shows the stored value.
        UseShazamCheckBox.IsEnabled = false;

        DataSourcesApiKeyHeading.Text = Translations.L("API-Schlüssel erforderlich", "API Key Required");
        UseLastFmCheckBox.Content = Translations.L("Last.fm", "Last.fm");
        UseLastFmHint.Text = Translations.L(
            "Nur Genre-Quelle. Braucht einen kostenlosen API-Key von last.fm/api/account/create.",
            "Genre source only. Needs a free API key from last.fm/api/account/create.");
        LastFmApiKeyLabel.Text = Translations.L("API-Key:", "API Key:");
        // PasswordBox.Password cannot be bound, so the stored key is copied in here. This raises
        // PasswordChanged, which copies it back and shows the clear button without saving during
        // initialization.
        LastFmApiKeyPasswordBox.Password = App.Settings.LastFmApiKey;
        UseSpotifyCheckBox.Content = Translations.L("Spotify", "Spotify");
        UseSpotifyHint.Text = Translations.L(
            "Stark bei aktuellen Releases. Braucht eine eigene App-Registrierung (Power-User-Feature).",
            "Strong for recent releases. Requires your own app registration (power-user feature).");
        SpotifyClientIdLabel.Text = Translations.L("Client ID:", "Client ID:");
        SpotifyClientSecretLabel.Text = Translations.L("Client Secret:", "Client Secret:");
        // Same copy-in for the Spotify secret; the client ID next to it is an ordinary TextBox
        // bound in the XAML.
        SpotifyClientSecretPasswordBox.Password = App.Settings.SpotifyClientSecret;
        TestSpotifyConnectionButton.Content = Translations.L("Verbindung testen", "Test Connection");

        UpdateLastFmVisibility();
        UpdateSpotifyVisibility();
    }

    /// <summary>The Last.fm and Spotify config UI is hidden while the source is off.</summary>
    private void UpdateLastFmVisibility()
    {
        LastFmApiKeyGrid.Visibility = App.Settings.UseLastFm ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateSpotifyVisibility()
    {
        // The credentials and the test button hide together while Spotify is off.
        var visibility = App.Settings.UseSpotify ? Visibility.Visible : Visibility.Collapsed;
        SpotifyCredentialsGrid.Visibility = visibility;
        SpotifyTestPanel.Visibility = visibility;
    }

    private void UseLastFmCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateLastFmVisibility();
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void UseSpotifyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateSpotifyVisibility();
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void LastFmApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The setting is updated on every keystroke, and the clear button is visible only while
        // the box holds text.
        App.Settings.LastFmApiKey = LastFmApiKeyPasswordBox.Password;
        ClearLastFmApiKeyButton.Visibility = string.IsNullOrEmpty(LastFmApiKeyPasswordBox.Password)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void ClearLastFmApiKeyButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting Password raises PasswordChanged, which also clears and saves the key once the
        // view is initialized.
        LastFmApiKeyPasswordBox.Password = "";
        App.Settings.LastFmApiKey = "";
        App.Settings.Save();
        ClearLastFmApiKeyButton.Visibility = Visibility.Collapsed;
    }

    private void SpotifyClientIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The bound TextBox writes the ID into App.Settings itself
        // (UpdateSourceTrigger=PropertyChanged); this handler only toggles the clear button and
        // saves.
        ClearSpotifyClientIdButton.Visibility = string.IsNullOrEmpty(SpotifyClientIdTextBox.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void ClearSpotifyClientIdButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text pushes the empty value into SpotifyClientId through the binding, so no
        // direct settings assignment is needed.
        SpotifyClientIdTextBox.Text = "";
        App.Settings.Save();
        ClearSpotifyClientIdButton.Visibility = Visibility.Collapsed;
    }

    private void SpotifyClientSecretPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        App.Settings.SpotifyClientSecret = SpotifyClientSecretPasswordBox.Password;
        ClearSpotifyClientSecretButton.Visibility = string.IsNullOrEmpty(SpotifyClientSecretPasswordBox.Password)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void ClearSpotifyClientSecretButton_Click(object sender, RoutedEventArgs e)
    {
        SpotifyClientSecretPasswordBox.Password = "";
        App.Settings.SpotifyClientSecret = "";
        App.Settings.Save();
        ClearSpotifyClientSecretButton.Visibility = Visibility.Collapsed;
    }

    private async void TestSpotifyConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole test, so tests never overlap; the result text
        // shows a neutral colour first, then green or red.
        TestSpotifyConnectionButton.IsEnabled = false;
        SpotifyConnectionResultText.Text = Translations.L("Teste…", "Testing…");
        SpotifyConnectionResultText.Foreground = ThemeBrushes.Secondary;

        var service = new SpotifyService();
        // Uses the values from App.Settings, which the ID binding and the secret's PasswordChanged
        // handler keep equal to what the boxes show.
        bool success = await service.TestConnectionAsync(App.Settings.SpotifyClientId, App.Settings.SpotifyClientSecret);

        SpotifyConnectionResultText.Text = success
            ? Translations.L("Verbindung erfolgreich.", "Connection successful.")
            : Translations.L("Verbindung fehlgeschlagen.", "Connection failed.");
        SpotifyConnectionResultText.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;

        TestSpotifyConnectionButton.IsEnabled = true;
    }

    // MARK: KI-Anbieter tab
    private void InitializeAiProviderTab()
    {
        ProviderLabel.Text = Translations.L("Anbieter:", "Provider:");
        ProviderComboBox.Items.Clear();
        // Adds one item per AiProvider value in enum order, so the SelectedIndex lookup below uses
        // the same order. A stored provider missing from the enum gives -1 and leaves nothing
        // selected.
        foreach (var provider in Enum.GetValues<AiProvider>())
            ProviderComboBox.Items.Add(new ComboBoxItem { Content = provider.DisplayName(), Tag = provider });
        ProviderComboBox.SelectedIndex = Array.IndexOf(Enum.GetValues<AiProvider>(), App.Settings.SelectedProvider);

        ApiKeyLabel.Text = Translations.L("API-Key:", "API Key:");
        // Copied in because PasswordBox is not bindable; PasswordChanged copies it back.
        ApiKeyPasswordBox.Password = App.Settings.ApiKey;

        ModelNameLabel.Text = Translations.L("Modell:", "Model:");
        ModelNameHint.Text = Translations.L(
            "Leer lassen für den Provider-Standard (z.B. claude-haiku-4-5-20251001 bei Claude).",
            "Leave empty for the provider default (e.g. claude-haiku-4-5-20251001 for Claude).");
        FetchModelsButton.Content = Translations.L("Modelle abrufen", "Fetch Models");

        EndpointLabel.Text = Translations.L("Endpoint:", "Endpoint:");
        EndpointHint.Text = Translations.L(
            "Nur für Ollama, LM Studio oder Custom relevant (z.B. http://localhost:11434).",
            "Only relevant for Ollama, LM Studio or Custom (e.g. http://localhost:11434).");

        AiYearNeedsConfirmationCheckBox.Content = Translations.L(
            "KI-Jahre nur mit Bestätigung schreiben", "Only write AI years with confirmation");
        AiYearNeedsConfirmationHint.Text = Translations.L(
            "Lokale Modelle raten bei unbekannten Songs oft ein Jahr. Ein KI-Jahr wird deshalb nur geschrieben, " +
            "wenn das vorhandene Jahr-Tag (±1) es bestätigt — sonst erscheint es als Vorschlag im Problem-Dialog.",
            "Local models often guess a year for unknown songs. An AI year is therefore only written if " +
            "the existing Year tag (±1) confirms it — otherwise it appears as a suggestion in the problem dialog.");

        TestAiConnectionButton.Content = Translations.L("Verbindung testen", "Test Connection");
        ResetAiSettingsButton.Content = Translations.L("Zurücksetzen", "Reset");

        // Applied here as well as in the selection handler, so the fields match the stored
        // provider even when no item ends up selected.
        UpdateAiProviderFieldVisibility(App.Settings.SelectedProvider);
    }

    private void UpdateAiProviderFieldVisibility(AiProvider provider)
    {
        // The API key row shows only for providers that need one, and the endpoint row and hint
        // only for local providers, as decided by the AiProvider extension methods.
        ApiKeyGrid.Visibility = provider.RequiresApiKey() ? Visibility.Visible : Visibility.Collapsed;
        var isLocal = provider.IsLocal();
        EndpointGrid.Visibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
        EndpointHint.Visibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early for the null selection that Items.Clear produces during re-translation, so
        // the stored provider survives a rebuild of the list.
        if (ProviderComboBox.SelectedItem is not ComboBoxItem { Tag: AiProvider provider }) return;

        App.Settings.SelectedProvider = provider;

        // Models are provider-specific - don't keep showing the previous provider's list under the new one.
        ModelNameComboBox.Items.Clear();
        AiConnectionResultText.Text = "";
        UpdateAiProviderFieldVisibility(provider);

        // During construction neither a save nor a fetch happens here; the constructor starts its
        // own fetch.
        if (_isInitializing)
            return;
        App.Settings.Save();
        // The new provider's models are requested without awaiting, and the returned task is
        // discarded.
        _ = FetchModelsForCurrentProviderAsync();
    }

    private void ApiKeyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Copied on every change. During initialization the assignment in InitializeAiProviderTab
        // raises this with the stored value, which is not saved.
        App.Settings.ApiKey = ApiKeyPasswordBox.Password;
        if (_isInitializing)
            return;
        App.Settings.Save();
    }

    private async void FetchModelsButton_Click(object sender, RoutedEventArgs e)
    {
        await FetchModelsForCurrentProviderAsync();
    }

    /// <summary>
    /// Set while a fetch runs. It is read and written only on the UI thread, since await resumes
    /// there, so the check-and-set needs no locking.
    /// </summary>
    private bool _isFetchingModels;

    /// <summary>
    /// Builds an AI service from the current settings through YearLookupService and fills the model
    /// combo box with whatever it returns. Overlapping calls return at once, and the button is
    /// disabled meanwhile. The finally block re-enables it even when the fetch throws; the
    /// exception still reaches the caller.
    /// </summary>
    private async Task FetchModelsForCurrentProviderAsync()
    {
        if (_isFetchingModels) return;
        _isFetchingModels = true;
        FetchModelsButton.IsEnabled = false;
        // The list is emptied before the request, so a failed fetch leaves it empty rather than
        // showing the previous provider's models.
        ModelNameComboBox.Items.Clear();
        try
        {
            var service = new YearLookupService();
            var aiService = service.MakeAiService(App.Settings);
            var models = await aiService.FetchModelsAsync();
            foreach (var model in models)
                ModelNameComboBox.Items.Add(model);
            // Only the empty case writes a status; a non-empty list leaves any earlier connection
            // message as it was.
            if (models.Count == 0)
            {
                AiConnectionResultText.Text = Translations.L("Keine Modelle gefunden.", "No models found.");
                AiConnectionResultText.Foreground = ThemeBrushes.Secondary;
            }
        }
        finally
        {
            FetchModelsButton.IsEnabled = true;
            _isFetchingModels = false;
        }
    }

    private void ResetAiSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the selected provider and clears key, model and endpoint in both settings and
        // controls. Clearing the password box raises PasswordChanged, which saves as well.
        App.Settings.ApiKey = "";
        App.Settings.ModelName = "";
        App.Settings.Endpoint = "";
        ApiKeyPasswordBox.Password = "";
        ModelNameComboBox.Items.Clear();
        ModelNameComboBox.Text = "";
        EndpointTextBox.Text = "";
        AiConnectionResultText.Text = "";
        App.Settings.Save();
    }

    private async void TestAiConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Disables the button until the test returns, so tests never overlap; the message comes
        // back already translated from the helpers below.
        TestAiConnectionButton.IsEnabled = false;
        AiConnectionResultText.Text = Translations.L("Teste…", "Testing…");
        AiConnectionResultText.Foreground = ThemeBrushes.Secondary;

        var (success, message) = await PerformRealConnectionTestAsync();
        AiConnectionResultText.Text = message;
        AiConnectionResultText.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;

        TestAiConnectionButton.IsEnabled = true;
    }

    /// <summary>
    /// Performs a real reachability check against the currently selected provider, using the API key and
    /// endpoint from App.Settings. Checks only that the provider is reachable and accepts its auth header.
    /// </summary>
    private async Task<(bool Success, string Message)> PerformRealConnectionTestAsync()
    {
        // The trimmed copies are used only for the request; the stored values keep any surrounding
        // spaces.
        var key = App.Settings.ApiKey.Trim();
        var endpoint = App.Settings.Endpoint.Trim();
        var provider = App.Settings.SelectedProvider;

        // Builds one GET per provider against a model-listing route. Hosted providers need a key,
        // and local ones fall back to their default local address when no endpoint is set. Custom
        // needs an endpoint but treats the key as optional. A null request means a precondition is
        // missing.
        HttpRequestMessage? request = provider switch
        {
            AiProvider.Claude => key.Length == 0
                ? null
                : MakeGetRequest("https://api.anthropic.com/v1/models", h =>
                {
                    // Claude takes the key in its own header plus a version header instead of a
                    // Bearer token.
                    h.Add("x-api-key", key);
                    h.Add("anthropic-version", "2023-06-01");
                }),
            AiProvider.OpenAi => key.Length == 0
                ? null
                : MakeGetRequest("https://api.openai.com/v1/models", h =>
                    h.Authorization = new AuthenticationHeaderValue("Bearer", key)),
            AiProvider.Ollama => MakeGetRequest((endpoint.Length == 0 ? "http://localhost:11434" : endpoint) + "/api/tags", _ => { }),
            AiProvider.LmStudio => MakeGetRequest((endpoint.Length == 0 ? "http://localhost:1234" : endpoint) + "/v1/models", _ => { }),
            AiProvider.Custom => endpoint.Length == 0
                ? null
                : MakeGetRequest(endpoint + "/v1/models", h =>
                {
                    // A Custom endpoint is tried without authorization when no key is entered.
                    if (key.Length > 0)
                        h.Authorization = new AuthenticationHeaderValue("Bearer", key);
                }),
            _ => null,
        };

        // Three cases reach here: a hosted provider without a key, Custom without an endpoint, or
        // a provider the switch does not list; the last case gets the generic endpoint message.
        if (request is null)
        {
            var msg = provider switch
            {
                AiProvider.Claude or AiProvider.OpenAi => Translations.L("API-Schlüssel fehlt", "API key missing"),
                AiProvider.Custom => Translations.L("Kein Endpoint konfiguriert", "No endpoint configured"),
                _ => Translations.L("Ungültige Endpoint-URL", "Invalid endpoint URL"),
            };
            return (false, msg);
        }

        // Disposes the request once the send has finished; CheckHttpAsync turns any failure into a
        // result, so this always returns normally.
        using (request)
        {
            return await CheckHttpAsync(request);
        }
    }

    private static HttpRequestMessage MakeGetRequest(string url, Action<HttpRequestHeaders> configureHeaders)
    {
        // Helper that lets each switch arm attach its own headers to a fresh GET request.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        configureHeaders(request.Headers);
        return request;
    }

    /// <summary>
    /// One static client serves every connection test. Headers travel on each request, so nothing
    /// provider-specific is stored on the client.
    /// </summary>
    private static readonly HttpClient AiTestHttpClient = new();

    /// <summary>
    /// Any 2xx is success, 401 and 403 are authentication failures, and every other status is a
    /// server error, so a 404 gives "Server error 404". A timeout after 10 seconds, a failed name
    /// lookup or a refused connection all land in the catch as "No connection" with the exception
    /// text.
    /// </summary>
    private static async Task<(bool Success, string Message)> CheckHttpAsync(HttpRequestMessage request)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await AiTestHttpClient.SendAsync(request, cts.Token);
            var code = (int)response.StatusCode;
            if (code is >= 200 and <= 299)
                return (true, Translations.L($"Verbindung erfolgreich ({code})", $"Connection successful ({code})"));
            if (code is 401 or 403)
                return (false, Translations.L($"Authentifizierung fehlgeschlagen ({code})", $"Authentication failed ({code})"));
            return (false, Translations.L($"Server-Fehler {code}", $"Server error {code}"));
        }
        catch (Exception ex)
        {
            return (false, Translations.L("Keine Verbindung: " + ex.Message, "No connection: " + ex.Message));
        }
    }

    // MARK: Verarbeitung tab
    private void InitializeProcessingTab()
    {
        // Setting the slider values raises ValueChanged, which updates the value labels but skips
        // storing while initializing. Values outside the XAML ranges (1–10 and 5–60) are coerced
        // by the slider, so a stored timeout of 90 displays as 60 while App.Settings keeps 90
        // until the slider is moved.
        MaxConcurrentSlider.Value = App.Settings.MaxConcurrent;
        TimeoutSlider.Value = App.Settings.Timeout;
        MaxConcurrentLabel.Text = Translations.L("Gleichzeitige Anfragen", "Concurrent Requests");
        UpdateMaxConcurrentValueText();
        TimeoutLabel.Text = Translations.L("Timeout (Sekunden)", "Timeout (seconds)");
        UpdateTimeoutValueText();

        ProcessingTagRepairHeading.Text = Translations.L("Tag-Reparatur", "Tag Repair");
        RepairBrokenTagStructureCheckBox.Content = Translations.L("Vertauschte Tag-Felder reparieren", "Repair Swapped Tag Fields");
        FillEmptyTagsFromFilenameCheckBox.Content = Translations.L(
            "Leere Titel-/Interpret-Tags aus dem Dateinamen füllen", "Fill empty title/artist tags from the filename");
        FillEmptyTagsFromFilenameHint.Text = Translations.L(
            "Ist der Interpret- (oder Titel-)Tag leer, wird er beim Genre-Update aus dem Dateinamen geschrieben. " +
            "Versionsangaben wie \"(Dirty)\" bleiben erhalten, entfernt werden nur Key/BPM und Pool-Kürzel (_pn). " +
            "Rückgängig über Undo.",
            "If the artist (or title) tag is empty, it is written from the filename during the genre update. " +
            "Version info like \"(Dirty)\" is kept; only key/BPM and pool tags (_pn) are removed. Can be undone.");
        RepairBrokenTagStructureHint.Text = Translations.L(
            "Erkennt und korrigiert vertauschte Artist-/Title-Felder beim Einlesen (z.B. Artist = Tracknummer).",
            "Detects and corrects swapped artist/title fields on read (e.g. artist = track number).");
    }

    private void UpdateMaxConcurrentValueText()
    {
        // The integer display is exact because the sliders snap to whole-number ticks.
        MaxConcurrentValueText.Text = ((int)MaxConcurrentSlider.Value).ToString();
    }

    private void UpdateTimeoutValueText()
    {
        // German output puts a space before the unit and English does not, e.g. "30 s" versus
        // "30s".
        TimeoutValueText.Text = Translations.L(
            $"{(int)TimeoutSlider.Value} s", $"{(int)TimeoutSlider.Value}s");
    }

    private void MaxConcurrentSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MaxConcurrentValueText is null) return; // during InitializeComponent before labels exist
        UpdateMaxConcurrentValueText();
        if (_isInitializing) return;
        // Stored only after initialization, so a value coerced on startup is not written back.
        App.Settings.MaxConcurrent = (int)MaxConcurrentSlider.Value;
        App.Settings.Save();
    }

    private void TimeoutSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TimeoutValueText is null) return;
        UpdateTimeoutValueText();
        if (_isInitializing) return;
        App.Settings.Timeout = (int)TimeoutSlider.Value;
        App.Settings.Save();
    }

    // MARK: Darstellung tab
    private void InitializeAppearanceTab()
    {
        AppearanceHeading.Text = Translations.L("Erscheinungsbild", "Appearance");
        AppearanceSystemRadio.Content = Translations.L("System", "System");
        AppearanceLightRadio.Content = Translations.L("Hell", "Light");
        AppearanceDarkRadio.Content = Translations.L("Dunkel", "Dark");
        AppearanceHint.Text = Translations.L("Wirkt sofort auf alle offenen Fenster.", "Applies immediately to all open windows.");
        (App.Settings.Appearance switch
        {
            "light" => AppearanceLightRadio,
            "dark" => AppearanceDarkRadio,
            _ => AppearanceSystemRadio,
        }).IsChecked = true;

        LanguageHeading.Text = Translations.L("Sprache", "Language");
        LanguageSystemRadio.Content = Translations.L("System", "System");
        LanguageGermanRadio.Content = "Deutsch";
        LanguageEnglishRadio.Content = "English";
        LanguageHint.Text = Translations.L("Wirkt sofort auf alle offenen Fenster.", "Applies immediately to all open windows.");
        (App.Settings.AppLanguage switch
        {
            "de" => LanguageGermanRadio,
            "en" => LanguageEnglishRadio,
            _ => LanguageSystemRadio,
        }).IsChecked = true;
    }

    /// <summary>
    /// Fires only for the newly checked radio (Unchecked is not wired), including when
    /// InitializeAppearanceTab checks the one matching the stored value. An unrecognised stored
    /// value, e.g. "Dark" with a capital D, selects System and becomes "system" in memory. The
    /// theme is applied only after initialization.
    /// </summary>
    private void AppearanceRadio_Checked(object sender, RoutedEventArgs e)
    {
        App.Settings.Appearance = sender == AppearanceLightRadio ? "light"
            : sender == AppearanceDarkRadio ? "dark"
            : "system";
        if (_isInitializing) return;
        App.Settings.Save();
        App.ApplyTheme(App.Settings.Appearance);
    }

    private void LanguageRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Same pattern as the appearance radios; an unknown stored code becomes "system".
        App.Settings.AppLanguage = sender == LanguageGermanRadio ? "de"
            : sender == LanguageEnglishRadio ? "en"
            : "system";
        if (_isInitializing) return;
        // Checking a radio that is already checked raises no Checked event, so the rerun of
        // InitializeAppearanceTab after a language change does not configure the language again.
        Translations.Configure(App.Settings.AppLanguage);
        App.Settings.Save();
    }

    private void AnySetting_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Shared by the model combo box and the endpoint box, whose bindings already write
        // App.Settings; this handler only persists, once per keystroke.
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void UpdateRemixModeExample()
    {
        // With nothing selected, e.g. right after Items.Clear, the previous example text stays in
        // place.
        if (RemixModeComboBox.SelectedItem is not ComboBoxItem { Tag: RemixYearMode mode }) return;

        // Each example traces one mode: either the remix year or the original year goes into the
        // Year tag, and the decade in the genre follows either the remix or the original.
        RemixModeExampleText.Text = mode switch
        {
            RemixYearMode.RemixYear => Translations.L(
                "Beispiel (Personal Jesus – Hardfloor Remix 2005): Tag: 2005 · Genre: Tech House 2000er",
                "Example (Personal Jesus – Hardfloor Remix 2005): Tag: 2005 · Genre: Tech House 2000s"),
            RemixYearMode.OriginalYear => Translations.L(
                "Beispiel (Personal Jesus – Hardfloor Remix 2005, Original 1989): Tag: 1989 · Genre: Tech House 80er",
                "Example (Personal Jesus – Hardfloor Remix 2005, original 1989): Tag: 1989 · Genre: Tech House 80s"),
            RemixYearMode.OriginalDecadeOnly => Translations.L(
                "Beispiel (Personal Jesus – Hardfloor Remix 2005, Original 1989): Tag: 2005 · Genre: Tech House 80er",
                "Example (Personal Jesus – Hardfloor Remix 2005, original 1989): Tag: 2005 · Genre: Tech House 80s"),
            _ => "",
        };
    }

    private void RemixModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the empty selection produced while the items are rebuilt.
        if (RemixModeComboBox.SelectedItem is not ComboBoxItem { Tag: RemixYearMode mode }) return;
        App.Settings.RemixYearMode = mode;
        UpdateRemixModeExample();
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void MashupModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MashupModeComboBox.SelectedItem is not ComboBoxItem { Tag: MashupYearMode mode }) return;
        App.Settings.MashupYearMode = mode;
        if (_isInitializing) return;
        App.Settings.Save();
    }

    private void AnySetting_Changed(object sender, RoutedEventArgs e)
    {
        // Handler for checkboxes whose IsChecked binding already updates App.Settings; it only
        // saves, and not while the view is initializing.
        if (_isInitializing) return;
        App.Settings.Save();
    }

    // MARK: Lizenz
    private void RefreshLicenseStatus()
    {
        // When licensed, clears the local foreground and font weight that the expired-trial branch
        // may have set, so the text falls back to its style or inherited values, then shows a
        // masked key.
        if (LicenseManager.Shared.IsLicensed)
        {
            LicenseStatusText.ClearValue(TextBlock.ForegroundProperty);
            LicenseStatusText.ClearValue(TextBlock.FontWeightProperty);
            LicenseStatusText.Text = Translations.L("Lizenz aktiv.", "License active.");
            ManageLicenseButton.Content = Translations.L("Lizenz deaktivieren", "Deactivate License");

            var key = LicenseManager.Shared.LicenseKey;
            if (!string.IsNullOrEmpty(key))
            {
                // Keys longer than eight characters show the first eight plus a fixed run of
                // sixteen bullets, so the displayed length does not reveal the key's length; keys
                // of eight or fewer characters are shown in full.
                LicenseKeyText.Text = key.Length > 8 ? key[..8] + "••••••••••••••••" : key;
                LicenseKeyText.Visibility = Visibility.Visible;
            }
            else
            {
                LicenseKeyText.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // Zero or below shows the expired warning in orange, semi-bold. Otherwise the remaining
        // count is shown against the total written into the text, and any warning styling is
        // removed.
        var remaining = LicenseManager.Shared.TrialRemaining;
        if (remaining <= 0)
        {
            LicenseStatusText.Text = Translations.L(
                "Testphase abgelaufen — bitte Lizenz aktivieren, um weiterzumachen.",
                "Trial expired — please activate a license to continue.");
            LicenseStatusText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            LicenseStatusText.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            LicenseStatusText.ClearValue(TextBlock.ForegroundProperty);
            LicenseStatusText.ClearValue(TextBlock.FontWeightProperty);
            LicenseStatusText.Text = Translations.L(
                $"Testphase: {remaining} von {150} Dateien verbleiben.",
                $"Trial: {remaining} of {150} files remaining.");
        }
        // Both trial branches offer activation and hide the key line.
        ManageLicenseButton.Content = Translations.L("Lizenz aktivieren", "Activate License");
        LicenseKeyText.Visibility = Visibility.Collapsed;
    }

    private async void ManageLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        // When licensed, asks for confirmation (No is the default button) and deactivates, showing
        // the returned error text or a generic one on failure. When not licensed, opens the
        // activation window modally. Either way the status is refreshed afterwards, in addition to
        // any LicenseStateChanged refresh.
        if (LicenseManager.Shared.IsLicensed)
        {
            if (MessageBox.Show(
                    Translations.L("Die Lizenz wird von diesem PC entfernt und kann auf einem anderen aktiviert werden.",
                                   "The license will be removed from this PC and can be activated on another one."),
                    Translations.L("Lizenz deaktivieren?", "Deactivate License?"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            var result = await LicenseManager.Shared.DeactivateAsync();
            if (!result.IsSuccess)
                MessageBox.Show(result.ErrorMessage ?? Translations.L("Unbekannter Fehler", "Unknown error"),
                                Translations.L("Deaktivierung fehlgeschlagen", "Deactivation Failed"),
                                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        else
        {
            // Window.GetWindow finds the hosting window, so the dialog is owned by it and stays on
            // top of it.
            var window = new LicenseActivationWindow { Owner = Window.GetWindow(this) };
            window.ShowDialog();
        }
        RefreshLicenseStatus();
    }

    private void ShowDisclaimerButton_Click(object sender, RoutedEventArgs e)
    {
        // Shown modally, owned by the hosting window like the activation dialog.
        var window = new DisclaimerWindow(true) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    private async void DebugResetButton_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Serialized shape of a decade rules file. Rules is required, so a file without it fails to
    /// import with an error message; Version defaults to 1 and is written on export.
    /// </summary>
    private sealed class DecadeRuleExportFormat
    {
        public required List<Entry> Rules { get; init; }
        public int Version { get; init; } = 1;

        public sealed class Entry
        {
            public int From { get; init; }
            public int To { get; init; }
            public required string Label { get; init; }
        }
    }

    /// <summary>
    /// Serialized shape of a genre mappings file. Mappings and each entry's Source and Target are
    /// required, so one incomplete entry makes the whole import fail with an error message.
    /// </summary>
    private sealed class GenreMappingExportFormat
    {
        public required List<Entry> Mappings { get; init; }
        public int Version { get; init; } = 1;

        public sealed class Entry
        {
            public required string Source { get; init; }
            public required string Target { get; init; }
        }
    }
}
