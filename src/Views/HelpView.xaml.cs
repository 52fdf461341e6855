/*
 * Builds a set of two-language help pages in memory, fills a grouped navigation list, and shows
 * the selected page by handing its sections to the SectionsList template in the markup.
 * ApplyTranslations is the one rebuild path. It remembers the selected page key, clears and
 * refills both the page dictionary and the list, then restores the selection by key. Restoring the
 * selection raises SelectionChanged, which repaints the heading, the icon and the sections. Pages
 * and list entries are joined only by string keys, and the heading icon is looked up by the same
 * key in a second dictionary that AddItem fills.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DJMusicTagger.App.Utilities;
using Wpf.Ui.Controls;
using static DJMusicTagger.App.Utilities.Translations;

namespace DJMusicTagger.App.Views;

public partial class HelpView
{
    /// <summary>
    /// One line inside a section. The item template in the markup binds to its get-only properties,
    /// so whether a line looks like a bullet, a note or a tip is decided entirely here from Kind.
    /// The values are computed on each read and never raise change notifications, so a value is
    /// only picked up when the template is applied to the item.
    /// </summary>
    private sealed class HelpItem
    {
        /// <summary>
        /// Already resolved to one language by the B, N or T factory and not translated again
        /// later. Text in the old language only disappears when ApplyTranslations builds new items.
        /// </summary>
        public required string Text { get; init; }
        /// <summary>
        /// Left unset, this is Bullet, because Bullet is the first enum member and therefore the
        /// zero value.
        /// </summary>
        public HelpItemKind Kind { get; init; }

        /// <summary>
        /// Caption shown beside the callout icon. L runs on each read, so the caption follows the
        /// language active when the template binds. Bullets get an empty string, which never shows
        /// because LabelVisibility collapses the label for them.
        /// </summary>
        public string LabelText => Kind switch
        {
            HelpItemKind.Note => L("Hinweis", "Note"),
            HelpItemKind.Tip => L("Tipp", "Tip"),
            _ => "",
        };

        /// <summary>
        /// The exact opposite of BulletVisibility. The dot and the icon-plus-label panel both sit
        /// in column 0 of the item grid, so for every kind exactly one of them fills that column.
        /// Example: a Tip gives Visible here and Collapsed for the dot; a Bullet gives the reverse.
        /// </summary>
        public Visibility LabelVisibility => Kind == HelpItemKind.Bullet ? Visibility.Collapsed : Visibility.Visible;

        // Symbol shown for callout items (Note/Tip)
        public SymbolRegular CalloutSymbol => Kind switch
        {
            HelpItemKind.Note => SymbolRegular.Info24,
            HelpItemKind.Tip => SymbolRegular.Lightbulb24,
            _ => SymbolRegular.Info24,
        };

        // "•" shown only for Bullet items
        public Visibility BulletVisibility => Kind == HelpItemKind.Bullet ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Colours the dot, the callout icon and the caption text together. Bullets use the shared
        /// secondary theme brush, so plain lines stay muted while notes and tips stand out in fixed
        /// named colours.
        /// </summary>
        public Brush AccentBrush => Kind switch
        {
            HelpItemKind.Note => Brushes.RoyalBlue,
            HelpItemKind.Tip => Brushes.SeaGreen,
            _ => ThemeBrushes.Secondary,
        };

        /// <summary>
        /// Fill behind the whole line. The first FromArgb argument is alpha, and 18 out of 255
        /// keeps the tint faint enough for the black or themed text to stay readable. Bullets get a
        /// transparent fill, so they render as plain lines without a box. A new brush object is
        /// created each time the property is read.
        /// </summary>
        public Brush CalloutBackground => Kind switch
        {
            HelpItemKind.Note => new SolidColorBrush(Color.FromArgb(18, 65, 105, 225)),
            HelpItemKind.Tip => new SolidColorBrush(Color.FromArgb(18, 46, 139, 87)),
            _ => Brushes.Transparent,
        };

        /// <summary>
        /// Outline of the same Border, using the same RGB values as the fill but a higher alpha of
        /// 46, so the edge reads slightly stronger than the tint. For bullets it stays transparent,
        /// so the one-pixel border thickness set in the markup does not show.
        /// </summary>
        public Brush CalloutBorder => Kind switch
        {
            HelpItemKind.Note => new SolidColorBrush(Color.FromArgb(46, 65, 105, 225)),
            HelpItemKind.Tip => new SolidColorBrush(Color.FromArgb(46, 46, 139, 87)),
            _ => Brushes.Transparent,
        };
    }

    /// <summary>
    /// One headed block on a page. The outer template in the markup binds Heading to the block
    /// title and Items to the nested ItemsControl that renders each HelpItem.
    /// </summary>
    private sealed class HelpSection
    {
        /// <summary>
        /// Already translated when built by S.
        /// </summary>
        public required string Heading { get; init; }
        /// <summary>
        /// List order is display order. S fills it from its params array in argument order.
        /// </summary>
        public required List<HelpItem> Items { get; init; }
    }

    /// <summary>
    /// Everything needed to render one navigation target. It is held in _pages under its key, while
    /// the matching icon is held separately in _pageIcons.
    /// </summary>
    private sealed class HelpPage
    {
        /// <summary>
        /// Shown in PageHeading. It is passed separately from the navigation label given to
        /// AddItem, so the two texts for the same key can differ.
        /// </summary>
        public required string Heading { get; init; }
        /// <summary>
        /// Assigned directly as the ItemsSource of SectionsList when this page is selected.
        /// </summary>
        public required List<HelpSection> Sections { get; init; }
    }

    /// <summary>
    /// Keep Bullet first, since it is the default value HelpItem.Kind takes when an item is created
    /// without setting it.
    /// </summary>
    private enum HelpItemKind { Bullet, Note, Tip }

    /// <summary>
    /// Maps a page key to the page content. It is cleared and refilled on every rebuild. A key
    /// added here but never passed to AddItem has no list entry, so that page cannot be reached.
    /// </summary>
    private readonly Dictionary<string, HelpPage> _pages = [];
    /// <summary>
    /// Maps a page key to its heading icon and is filled only by AddItem. It is not cleared on
    /// rebuild, but each rebuild assigns the same keys again through the indexer, which replaces
    /// the old values.
    /// </summary>
    private readonly Dictionary<string, SymbolRegular> _pageIcons = [];

    /// <summary>
    /// Builds the content once during construction, then subscribes so that every later language
    /// change rebuilds it.
    /// </summary>
    public HelpView()
    {
        // Must run first. It creates NavigationList, PageHeading, PageHeadingIcon and
        // SectionsList, which ApplyTranslations and the selection handler use and which are null
        // before this call.
        InitializeComponent();
        // First build. Nothing is selected yet, so ApplyTranslations falls back to the
        // "first-start" key and selects it, which shows that page as soon as the view appears.
        ApplyTranslations();
        // The method group has no parameters, so the event's delegate type must take none. Each
        // raise rebuilds the pages, the list and the selection in the new language.
        DJMusicTagger.App.Utilities.Translations.LanguageChanged += ApplyTranslations;
    }

    /// <summary>
    /// Rebuilds everything in the current language while keeping the reader on the same topic. The
    /// order of steps matters: the selected key must be read before the list is cleared, and both
    /// pages and list must exist before the selection is restored, because restoring it is what
    /// makes the handler look the page up.
    /// </summary>
    private void ApplyTranslations()
    {
        // Reads the key from the Tag of the selected ListBoxItem. An empty selection and an item
        // without a string Tag, such as a group header, both give null and fall back to
        // "first-start". Example: if the reader is on "faq" when the language switches, currentKey
        // is "faq".
        var currentKey = (NavigationList.SelectedItem as ListBoxItem)?.Tag as string ?? "first-start";

        // The old pages hold text in the previous language, so they are dropped rather than
        // reused.
        _pages.Clear();
        // Clearing the items also clears the selection. If this raises SelectionChanged, the
        // handler finds no selected ListBoxItem and returns without touching the display, so the
        // old page stays visible until the selection is set again below.
        NavigationList.Items.Clear();
        // Fills _pages with freshly translated content. The dictionary must be complete before the
        // selection is restored, since the handler looks the page up by key at that moment.
        BuildPages();
        // Adds four group headers and ten page entries, so the list holds fourteen items after
        // this call, and refreshes the icon map for all ten keys.
        BuildNavigation();

        // Stays 0 if no entry carries currentKey.
        var idx = 0;
        // Searches by key rather than reusing the old index, because headers are mixed in between
        // the entries and only the Tag identifies a topic. Example: "first-start" sits right after
        // the first header, so the loop stops with idx 1; "faq" is the last entry and gives idx
        // 13.
        for (int i = 0; i < NavigationList.Items.Count; i++)
            if (NavigationList.Items[i] is ListBoxItem lbi && lbi.Tag is string k && k == currentKey) { idx = i; break; }
        // Items.Clear left the selection empty, so this assignment always counts as a change and
        // raises SelectionChanged. That handler then fills the heading, the icon and the sections
        // from the newly built page.
        NavigationList.SelectedIndex = idx;
    }

    /// <summary>
    /// Bullet factory. Each factory resolves its text once through L, so the item keeps only the
    /// language active during the build. The one-letter names keep the page definitions short.
    /// </summary>
    private static HelpItem B(string de, string en) => new() { Text = L(de, en), Kind = HelpItemKind.Bullet };
    /// <summary>
    /// Same as B, but the item renders as a note callout with a caption, an icon and a tinted box.
    /// </summary>
    private static HelpItem N(string de, string en) => new() { Text = L(de, en), Kind = HelpItemKind.Note };
    /// <summary>
    /// Same as B, but the item renders as a tip callout with its own caption, icon and colours.
    /// </summary>
    private static HelpItem T(string de, string en) => new() { Text = L(de, en), Kind = HelpItemKind.Tip };
    /// <summary>
    /// Builds a section from a German and an English heading plus any number of items. It copies
    /// the params array into a new list, so item order follows argument order. Passing no items
    /// gives a heading with an empty list.
    /// </summary>
    private static HelpSection S(string headingDe, string headingEn, params HelpItem[] items) =>
        new() { Heading = L(headingDe, headingEn), Items = new List<HelpItem>(items) };

    /// <summary>
    /// Stores one page under its key. The caller passes a heading that is already translated, while
    /// the sections carry their own translated text.
    /// </summary>
    private void AddPage(string key, string heading, params HelpSection[] sections)
    {
        // Assignment through the indexer means a repeated key replaces the earlier page instead of
        // throwing. With two AddPage calls for "faq", the later one wins. The sections array is
        // copied into a new list.
        _pages[key] = new HelpPage { Heading = heading, Sections = new List<HelpSection>(sections) };
    }

    /// <summary>
    /// Declares the content of all ten pages. Each key must match one passed to AddItem in
    /// BuildNavigation, or the page exists but has no entry to reach it. The order of these calls
    /// does not affect the list order, which only BuildNavigation decides.
    /// </summary>
    private void BuildPages()
    {
        // Its key is the fallback ApplyTranslations uses when nothing is selected, so this page is
        // shown when the view first opens.
        AddPage(
            key: "first-start",
            heading: L("Erster Start", "Getting Started"),
            sections: new[]
            {
                S("Was macht DJ Music Tagger?", "What Does DJ Music Tagger Do?",
                    B("DJ Music Tagger liest Musikdateien und schreibt ein Jahrzehnt-Label ins Genre-Tag (z.B. \"House 90er\"). Optional wird auch das Genre über MusicBrainz, Discogs, Last.fm oder einen KI-Anbieter ermittelt.",
                      "DJ Music Tagger reads music files and writes a decade label into the genre tag (e.g. \"House 90s\"). Optionally, the genre is also determined via MusicBrainz, Discogs, Last.fm, or an AI provider."),
                    N("Unterstützte Formate: MP3, FLAC, M4A, AAC, AIFF, WAV. OGG, OPUS und WMA können gelesen, aber nicht beschrieben werden (in der Tabelle orange dargestellt).",
                      "Supported formats: MP3, FLAC, M4A, AAC, AIFF, WAV. OGG, OPUS and WMA can be read but not written (shown in orange in the table).")
                ),
                S("Schnellstart", "Quick Start",
                    B("1. Einstellungen öffnen, KI-Anbieter auswählen und API-Schlüssel eingeben (optional, aber empfohlen).",
                      "1. Open Settings, choose an AI provider and enter an API key (optional but recommended)."),
                    B("2. Manueller Modus: Verzeichnis wählen oder Dateien/Ordner per Drag & Drop ablegen -> Ermittlung starten -> Ausgewählte aktualisieren.",
                      "2. Manual Mode: choose a directory or drag & drop files/folders -> Start Lookup -> Update Selected."),
                    B("3. Auto-Modus: Verzeichnis wählen -> Starten. Alles läuft vollautomatisch durch.",
                      "3. Auto Mode: choose a directory -> Start. Everything runs fully automatically."),
                    N("Genre-Ermittlung ist standardmäßig deaktiviert. Einschalten unter Einstellungen -> Suchen/Ersetzen -> Genre ermitteln. Datenquellen konfigurieren unter Einstellungen -> Datenquellen.",
                      "Genre lookup is disabled by default. Enable it under Settings -> Search/Replace -> Look up genre. Configure data sources under Settings -> Data Sources.")
                ),
            });

        // Five sections in the order loading, table, filter bar, toolbar and status bar. The entry
        // is listed first in the modes group of the navigation.
        AddPage(
            key: "manual-mode",
            heading: L("Manueller Modus", "Manual Mode"),
            sections: new[]
            {
                S("Dateien laden", "Loading Files",
                    B("Über den Button \"Verzeichnis\" einen Ordner auswählen. Der Name des Ordners erscheint rechts daneben.",
                      "Use the \"Directory\" button to choose a folder. The folder name appears to the right of the button."),
                    B("Mit \"Scannen\" werden alle Musikdateien im Verzeichnis und allen Unterordnern rekursiv in die Tabelle geladen.",
                      "\"Scan\" loads all music files from the directory and all its subdirectories recursively into the table."),
                    T("Alternativ: Dateien oder Ordner direkt in den Tabellenbereich ziehen. Ordner werden dabei ebenfalls rekursiv gescannt.",
                      "Alternative: drag files or folders directly into the table area. Folders are scanned recursively as well."),
                    B("Beim Drag & Drop werden bereits geladene Dateien automatisch übersprungen, neue Dateien werden zur bestehenden Liste hinzugefügt.",
                      "During drag & drop, already-loaded files are automatically skipped; new files are added to the existing list."),
                    N("Ein erneutes \"Scannen\" lädt die Tabelle komplett neu und setzt alle Auswahlen zurück.",
                      "A new \"Scan\" reloads the table completely and resets all selections.")
                ),
                S("Tabelle", "Table",
                    B("Spalten: Checkbox, Titel, Interpret, Album, Jahr, Jahrzehnt, Genre, Format, Status, Verzeichnis.",
                      "Columns: Checkbox, Title, Artist, Album, Year, Decade, Genre, Format, Status, Directory."),
                    B("Sortierbar per Klick auf den Spaltenkopf: Titel, Interpret, Album, Jahr, Jahrzehnt, Genre, Verzeichnis. Ein zweiter Klick kehrt die Reihenfolge um.",
                      "Sortable by clicking a column header: Title, Artist, Album, Year, Decade, Genre, Directory. A second click reverses the order."),
                    B("Die Checkbox in jeder Zeile markiert die Datei für die nächste Aktion. Mit der \"Alle\"-Checkbox in der Filterleiste alle sichtbaren Dateien auf einmal an- oder abwählen.",
                      "The checkbox in each row selects the file for the next action. Use the \"All\" checkbox in the filter bar to select or deselect all visible files at once."),
                    B("Rechtsklick auf eine Zeile öffnet ein Kontextmenü mit: \"Jahr manuell eingeben...\" sowie Auswählen/Abwählen. Im Editor kann zwischen exaktem Jahr und direkter Jahrzehnt-Auswahl umgeschaltet werden.",
                      "Right-click a row to open a context menu with: \"Enter year manually...\" and Select / Deselect. The editor lets you switch between an exact year and a direct decade selection."),
                    T("Doppelklick auf das Status-Badge einer Datei mit einem klärungsbedürftigen Status (z.B. \"Nicht gefunden\") öffnet den Jahr-Editor direkt.",
                      "Double-click the status badge of a file with a status that needs resolving (e.g. \"Not found\") to open the year editor directly.")
                ),
                S("Filterleiste", "Filter Bar",
                    B("Das Suchfeld filtert die Tabelle nach Titel, Interpret, Album, Genre oder Dateiname in Echtzeit.",
                      "The search field filters the table by title, artist, album, genre or filename in real time."),
                    B("\"Nur Probleme\" blendet alle Zeilen aus, bei denen das Jahr gefunden wurde oder die bereits übersprungen wurden.",
                      "\"Problems only\" hides all rows where a year was found or that have already been skipped.")
                ),
                S("Toolbar-Buttons", "Toolbar Buttons",
                    B("Scannen: lädt alle Musikdateien rekursiv aus dem gewählten Verzeichnis neu in die Tabelle.",
                      "Scan: reloads all music files recursively from the selected directory into the table."),
                    B("Liste leeren: entfernt alle geladenen Dateien aus der Tabelle. Keine Änderungen an den Dateien selbst.",
                      "Clear List: removes all loaded files from the table. No changes are made to the files themselves."),
                    T("Ermittlung starten: sucht das Erscheinungsjahr für alle Dateien in der Tabelle. Sind Dateien markiert, werden nur die markierten durchsucht.",
                      "Start Lookup: searches for the release year for all files in the table. If files are selected, only those are processed."),
                    B("Ausgewählte aktualisieren: schreibt Genre-Tag und Jahrzehnt für alle markierten Dateien, bei denen ein Jahr bekannt ist.",
                      "Update Selected: writes the genre tag and decade for all selected files where a year is known."),
                    B("Abbrechen: bricht den laufenden Vorgang ab. Bereits geschriebene Tags bleiben erhalten.",
                      "Cancel: stops the current operation. Tags already written are preserved."),
                    B("X Problem(e): erscheint nach der Verarbeitung, wenn Dateien nicht aufgelöst werden konnten. Klick öffnet den Problem-Dialog.",
                      "X Problem(s): appears after processing when files could not be resolved. Click opens the problem dialog."),
                    T("Rückgängig: erscheint nach einem Schreibvorgang. Setzt Genre-Tags aller zuletzt aktualisierten Dateien auf den Stand vor dem Schreiben zurück. Nur bis zum nächsten App-Start verfügbar.",
                      "Undo: appears after a write operation. Restores the genre tags of all recently updated files to their state before writing. Only available until the next app launch.")
                ),
                S("Statusleiste", "Status Bar",
                    B("Zeigt: Gesamt, Jahre gefunden, Nicht gefunden, Genre erkannt, Aktualisiert, Übersprungen und Fehler.",
                      "Shows: Total, Years found, Not found, Genre found, Updated, Skipped and Errors."),
                    N("Status-Werte in der Tabelle: Ausstehend, Suche..., Jahr: XXXX, Nicht gefunden, Übersprungen (Jahrzehnt bereits vorhanden), Aktualisiert, Fehler.",
                      "Status values in the table: Pending, Searching..., Year: XXXX, Not found, Skipped (decade already present), Updated, Error.")
                ),
            });

        // Four sections. The entry is listed between the manual-mode and XML-mode entries in the
        // modes group.
        AddPage(
            key: "auto-mode",
            heading: L("Auto-Modus", "Auto Mode"),
            sections: new[]
            {
                S("Funktionsweise", "How It Works",
                    B("Der Auto-Modus scannt das gewählte Verzeichnis inklusive aller Unterordner und verarbeitet jede Datei vollautomatisch: Jahr ermitteln und Tag schreiben in einem Durchlauf.",
                      "Auto Mode scans the selected directory including all subdirectories and processes every file fully automatically: year lookup and tag writing in a single pass."),
                    B("Dateien, bei denen das Jahrzehnt im Genre-Tag bereits vollständig vorhanden ist, werden übersprungen.",
                      "Files whose genre tag already contains a complete decade label are skipped."),
                    N("Je nach Bibliotheksgröße und KI-Anbieter kann die Verarbeitung mehrere Minuten dauern.",
                      "Depending on library size and AI provider, processing may take several minutes.")
                ),
                S("Bedienung", "Usage",
                    B("Erst Verzeichnis (oder eine Rekordbox-XML) wählen, dann \"Starten\" drücken. Der Button wechselt während der Laufzeit zu \"Abbrechen\".",
                      "First choose a directory (or a Rekordbox XML), then press \"Start\". The button switches to \"Cancel\" while running."),
                    T("Abbrechen stoppt den Vorgang nach der aktuellen Datei. Bereits geschriebene Tags bleiben erhalten.",
                      "Cancel stops the operation after the current file. Tags already written are preserved."),
                    T("Rückgängig: erscheint im Ergebnis-Banner nach Abschluss. Setzt alle in diesem Durchlauf geschriebenen Genre-Tags auf den ursprünglichen Wert zurück – egal ob 10 oder 1.000 Dateien. Nur bis zum nächsten App-Start verfügbar.",
                      "Undo: appears in the result banner after completion. Restores all genre tags written during this run to their original values – whether 10 or 1,000 files. Only available until the next app launch.")
                ),
                S("Fortschritt & Log", "Progress & Log",
                    B("Die Statistikzeile zeigt Gesamt, Aktualisiert, Übersprungen und Probleme in Echtzeit.",
                      "The statistics row shows Total, Updated, Skipped and Problems in real time."),
                    B("Der Fortschrittsbalken und der Name der aktuellen Datei geben den Gesamtfortschritt wieder.",
                      "The progress bar and the name of the current file reflect the overall progress."),
                    B("Das Log-Fenster zeigt alle Aktionen mit Uhrzeit und Erfolgs- oder Fehlersymbol.",
                      "The log window shows all actions with timestamps and success or error icons.")
                ),
                S("Abschluss", "Completion",
                    B("Nach dem Durchlauf erscheint ein Ergebnisbalken mit Zusammenfassung: Aktualisiert, Übersprungen, Probleme.",
                      "After the run, a result banner appears with a summary: Updated, Skipped, Problems."),
                    B("Wenn Dateien nicht aufgelöst werden konnten, erscheint der Button \"X Probleme überprüfen\". Klick öffnet den Problem-Dialog.",
                      "If files could not be resolved, the button \"Review X problem(s)\" appears. Click opens the problem dialog.")
                ),
            });

        // The page under the "rekordbox" key, with five sections. Arrows and dashes in the strings
        // are literal characters, and the item TextBlock shows them unchanged with wrapping.
        AddPage(
            key: "rekordbox",
            heading: L("Rekordbox XML-Modus", "Rekordbox XML Mode"),
            sections: new[]
            {
                S("Was ist der Rekordbox XML-Modus?", "What Is Rekordbox XML Mode?",
                    B("Im Rekordbox XML-Modus werden keine Audiodateien direkt verändert. Stattdessen liest und schreibt DJ Music Tagger die von rekordbox exportierte XML-Datei. Jahr und Genre werden in der XML aktualisiert – Cue Points, BPM-Grids, Wellenformen und alle anderen Analysedaten bleiben vollständig erhalten.",
                      "In Rekordbox XML Mode no audio files are modified directly. Instead, DJ Music Tagger reads and writes the XML file exported from rekordbox. Year and genre are updated in the XML – cue points, BPM grids, waveforms and all other analysis data remain completely intact."),
                    T("Dieser Modus ist ideal wenn du deine rekordbox-Analyse schützen möchtest und trotzdem Genre-Tags und Jahrzehnt-Labels automatisch vergeben willst.",
                      "This mode is ideal when you want to protect your rekordbox analysis data while still assigning genre tags and decade labels automatically.")
                ),
                S("Workflow", "Workflow",
                    B("1. In rekordbox: Datei → Bibliothek exportieren → als rekordbox XML exportieren.",
                      "1. In rekordbox: File → Export Library → Export as rekordbox XML."),
                    B("2. In DJ Music Tagger (Auto-Modus): Button \"Rekordbox XML\" klicken und die exportierte XML-Datei auswählen. Die enthaltenen Tracks werden automatisch geladen.",
                      "2. In DJ Music Tagger (Auto Mode): click the \"Rekordbox XML\" button and select the exported XML file. The tracks it contains are loaded automatically."),
                    T("Optional: Nach dem Laden erscheint ein Playlist-Button – damit lassen sich eine oder mehrere Playlisten aus der XML auswählen. Nur die Tracks der gewählten Playlisten werden verarbeitet. Ohne Auswahl werden alle Tracks verarbeitet.",
                      "Optional: After loading, a playlist button appears – use it to select one or more playlists from the XML. Only tracks belonging to the selected playlists are processed. Without a selection all tracks are processed."),
                    B("3. \"Starten\" drücken. Die App ermittelt Jahr und Genre für alle Tracks und schreibt das Ergebnis zurück in die XML.",
                      "3. Press \"Start\". The app looks up year and genre for all tracks and writes the result back into the XML."),
                    B("4. In rekordbox: Datei → Bibliothek importieren → die bearbeitete XML auswählen. rekordbox übernimmt die aktualisierten Genre-Felder und behält alle eigenen Analysedaten.",
                      "4. In rekordbox: File → Import Library → select the modified XML. rekordbox picks up the updated genre fields and keeps all its own analysis data."),
                    N("Die Genre-Einstellungen (Jahrzehnt, Genre-Ermittlung, Zuordnungen) aus den Einstellungen gelten auch im XML-Modus.",
                      "The genre settings (decade, genre lookup, mappings) from Settings apply in XML Mode as well.")
                ),
                S("Automatische Sicherung", "Automatic Backup",
                    B("Vor jedem Schreibvorgang legt DJ Music Tagger automatisch eine Sicherungskopie der Original-XML an. Der Dateiname enthält das aktuelle Datum, z.B. rekordbox_backup_2025-04-12.xml.",
                      "Before every write, DJ Music Tagger automatically creates a backup copy of the original XML. The filename contains the current date, e.g. rekordbox_backup_2025-04-12.xml."),
                    N("Die Sicherung wird zuerst im selben Ordner wie die Original-XML abgelegt. Falls dort kein Schreibzugriff besteht, wird sie automatisch in die Dokumente gespeichert – ein entsprechender Hinweis erscheint dann im Log.",
                      "The backup is saved first in the same folder as the original XML. If write access is not available there, it is saved automatically to Documents – a corresponding note then appears in the log."),
                    T("Der genaue Speicherort der Sicherung wird nach Abschluss im Ergebnis-Banner angezeigt.",
                      "The exact location of the backup is shown in the result banner after completion.")
                ),
                S("Änderungen rückgängig machen", "Undoing Changes",
                    B("Um alle Änderungen rückgängig zu machen, die automatisch erstellte Sicherungs-XML in rekordbox importieren. Damit wird der Originalzustand vollständig wiederhergestellt.",
                      "To undo all changes, import the automatically created backup XML into rekordbox. This fully restores the original state."),
                    T("In rekordbox: Datei → Bibliothek importieren → Sicherungsdatei auswählen.",
                      "In rekordbox: File → Import Library → select the backup file.")
                ),
                S("Was wird nicht verändert?", "What Is Not Changed?",
                    B("Cue Points, Memory Cues, Loops, BPM-Grids, Tonart (Key), Wellenformen und alle anderen von rekordbox analysierten Daten bleiben vollständig erhalten – weder in der XML noch in den Audiodateien.",
                      "Cue points, memory cues, loops, BPM grids, key (tonality), waveforms and all other data analysed by rekordbox remain completely intact – neither in the XML nor in the audio files."),
                    N("Die Audiodateien selbst werden im XML-Modus niemals angetastet.",
                      "The audio files themselves are never touched in XML Mode.")
                ),
            });

        // Two sections. The English heading here differs from the English label given to AddItem
        // for the same key, because heading and label are passed separately; the list shows the
        // label and the heading area shows this text.
        AddPage(
            key: "problems",
            heading: L("Probleme auflösen", "Resolve Problems"),
            sections: new[]
            {
                S("Wann erscheint der Dialog?", "When Does the Dialog Appear?",
                    B("Nach der Verarbeitung, wenn für einzelne Dateien kein Erscheinungsjahr gefunden wurde oder ein Schreibfehler aufgetreten ist.",
                      "After processing, when no release year was found for individual files or a write error occurred."),
                    B("Erreichbar im Manuellen Modus über den orangefarbenen Problem-Button in der Toolbar, im Auto-Modus über den Ergebnisbalken.",
                      "Accessible in Manual Mode via the orange problem button in the toolbar, in Auto Mode via the result banner.")
                ),
                S("Bedienung", "Usage",
                    B("Die Tabelle zeigt: Datei (Titel + Interpret), Album, Genre, Format sowie Jahr und Jahrzehnt.",
                      "The table shows: File (title + artist), Album, Genre, Format as well as Year and Decade."),
                    B("Per Klick auf \"Jahr eingeben...\" in der Aktionsspalte oder per Rechtsklick kann das Jahr manuell eingetragen werden.",
                      "Click \"Enter year...\" in the action column or right-click to enter the year manually."),
                    T("Im Eingabe-Dialog zwischen \"Jahr\" (exaktes Erscheinungsjahr, z.B. 1987) und \"Jahrzehnt\" (direkte Auswahl, z.B. \"80er\") umschalten – die Vorschau zeigt sofort das resultierende Genre-Tag.",
                      "In the input dialog, switch between \"Year\" (exact release year, e.g. 1987) and \"Decade\" (direct selection, e.g. \"80s\") – the preview immediately shows the resulting genre tag."),
                    T("\"Ausgewählte aktualisieren\" schreibt alle Zeilen mit eingegebenem Jahr sofort – als Tag in der Audiodatei im normalen Modus, als Attribut-Update in der XML im Rekordbox-XML-Modus. Noch ungelöste Dateien bleiben als offenes Problem erhalten.",
                      "\"Update Selected\" immediately writes every row with an entered year – as a tag in the audio file in normal mode, as an attribute update in the XML in Rekordbox XML mode. Files still unresolved remain as open problems."),
                    B("\"Alle überspringen\" schließt den Dialog ohne etwas zu schreiben und verwirft alle offenen Probleme.",
                      "\"Skip all\" closes the dialog without writing anything and discards all open problems."),
                    B("\"Abbrechen\" schließt den Dialog ohne etwas zu schreiben. Während dieser Sitzung eingegebene, aber nicht über \"Ausgewählte aktualisieren\" bestätigte Jahre gehen dabei verloren.",
                      "\"Cancel\" closes the dialog without writing anything. Years entered during this session but not confirmed via \"Update Selected\" are discarded.")
                ),
            });

        // Five sections. Several items contain worked examples as plain text in both languages, so
        // changing wording means editing both arguments of the same factory call to keep the
        // languages in step.
        AddPage(
            key: "config",
            heading: L("Programmkonfiguration", "App Configuration"),
            sections: new[]
            {
                S("Jahrzehnt-Tabelle", "Decade Table",
                    B("Jahrzehnt ins Genre-Tag schreiben: hängt das Jahrzehnt-Label (z.B. \"90er\") an das Genre-Tag an. Standard: ein.",
                      "Write decade to genre tag: appends the decade label (e.g. \"90s\") to the genre tag. Default: on."),
                    N("Vorhandenes Jahr-Tag überschreiben: wenn deaktiviert (Standard), bleibt ein vorhandenes Jahr-Tag in der Datei unverändert – auch wenn ein anderes Erscheinungsjahr ermittelt wurde. Wenn aktiviert, wird das ermittelte Jahr immer geschrieben.",
                      "Overwrite existing year tag: when disabled (default), an existing year tag in the file is preserved – even if a different release year was determined. When enabled, the determined year is always written."),
                    B("Die Tabelle bestimmt, welche Bezeichnung für welchen Jahreszeitraum ins Genre-Tag geschrieben wird (z.B. 1980–1989 → \"80er\").",
                      "The table defines which label is written to the genre tag for each time period (e.g. 1980–1989 → \"80s\")."),
                    N("Regeln können hinzugefügt, bearbeitet und gelöscht werden. Ungültige oder lückenhafte Regeln werden rot markiert und als Warnung unter der Tabelle aufgelistet.",
                      "Rules can be added, edited and deleted. Invalid or incomplete rules are highlighted in red and listed as a warning below the table."),
                    B("Import und Export als JSON-Datei möglich.",
                      "Import and export as JSON file is supported.")
                ),
                S("Genre-Einstellungen", "Genre Settings",
                    N("Genre ermitteln: schaltet die Genre-Erkennung ein. Standardmäßig deaktiviert.",
                      "Look up genre: enables genre detection. Disabled by default."),
                    B("Vorhandenes Genre überschreiben (aus): ermitteltes Genre wird dem vorhandenen angehängt, dann Jahrzehnt ergänzt.",
                      "Overwrite existing genre (off): the determined genre is appended to the existing one, then the decade is added."),
                    T("Vorhandenes Genre überschreiben (ein): vorhandenes Genre wird durch das ermittelte ersetzt, dann Jahrzehnt ergänzt.",
                      "Overwrite existing genre (on): the existing genre is replaced by the determined one, then the decade is added."),
                    B("Genre-Zuordnungen anwenden: normalisiert Schreibweisen (z.B. \"drum and bass\" → \"Drum & Bass\"). Groß-/Kleinschreibung egal.",
                      "Apply genre mappings: normalizes spellings (e.g. \"drum and bass\" → \"Drum & Bass\"). Case is ignored."),
                    T("Neue Genre automatisch hinzufügen: neu entdeckte Genre-Bezeichnungen werden automatisch eingetragen (Quelle = Original, Ziel = Großschreibung erster Buchstabe).",
                      "Auto-add new genres: newly discovered genre labels are automatically added (source = raw, target = first letter capitalized)."),
                    B("Import und Export der Zuordnungsliste als JSON-Datei möglich.",
                      "Import and export of the mapping list as JSON file is supported.")
                ),
                S("Remix-Erkennung", "Remix Detection",
                    N("Erkennt Hinweise wie \"Hardfloor Remix\", \"Dave Clarke Edit\" oder \"Remastered 2021\" im Titel und sucht das Original-Erscheinungsjahr über MusicBrainz und Spotify parallel. Nicht-Remix-Blöcke wie \"Original Mix\" oder \"Radio Edit\" werden korrekt ignoriert.",
                      "Detects indicators such as \"Hardfloor Remix\", \"Dave Clarke Edit\" or \"Remastered 2021\" in the title and looks up the original release year via MusicBrainz and Spotify in parallel. Non-remix blocks like \"Original Mix\" or \"Radio Edit\" are correctly ignored."),
                    B("Beispiel: \"Physical (Dave Clarke Remix)\" – Original 1981, Remix-Release 2005.",
                      "Example: \"Physical (Dave Clarke Remix)\" – original 1981, remix release 2005."),
                    B("Modus \"Aus\" (Standard): kein Extra-Lookup. → Jahr-Tag 2005 · Genre \"Tech House 00er\".",
                      "Mode \"Off\" (default): no extra lookup. → Year tag 2005 · genre \"Tech House 00s\"."),
                    T("Modus \"Original-Jahr in Tag und Genre\": Original-Jahr ins Jahr-Tag, Jahrzehnt vom Original. → Jahr-Tag 1981 · Genre \"Tech House 80er\".",
                      "Mode \"Original year in tag and genre\": original year written to year tag, decade from original. → Year tag 1981 · genre \"Tech House 80s\"."),
                    T("Modus \"Remix-Jahr im Tag, Original-Jahrzehnt im Genre\": Remix-Jahr bleibt im Tag, Jahrzehnt kommt vom Original. → Jahr-Tag 2005 · Genre \"Tech House 80er\". Ideal wenn das exakte Remix-Jahr erhalten bleiben soll, die Dekaden-Sortierung aber nach dem Original-Song funktioniert.",
                      "Mode \"Remix year in tag, original decade in genre\": remix year stays in the tag, decade comes from the original. → Year tag 2005 · genre \"Tech House 80s\". Ideal when you want the exact remix year preserved but decade-sorting to follow the original song.")
                ),
                S("Verarbeitung", "Processing",
                    B("Gleichzeitige Anfragen: wie viele Dateien parallel verarbeitet werden. Standard: 3.",
                      "Concurrent requests: how many files are processed in parallel. Default: 3."),
                    N("Bei Cloud-Anbietern (Claude, OpenAI): höhere Parallelität ist schneller, erhöht aber den API-Verbrauch.",
                      "For cloud providers (Claude, OpenAI): higher concurrency is faster but increases API usage."),
                    B("Timeout: maximale Wartezeit in Sekunden pro Anfrage bevor sie als fehlgeschlagen gilt. Standard: 30 Sekunden.",
                      "Timeout: maximum wait time in seconds per request before it is considered failed. Default: 30 seconds.")
                ),
                S("Tag-Reparatur", "Tag Repair",
                    B("Erkennt automatisch Dateien mit vertauschten Feldern – z.B. wenn die Titelnummer (\"01\") im Interpret-Feld steht und Interpret + Titel zusammen im Titel-Feld stehen (\"Abc - Songname\").",
                      "Automatically detects files with swapped fields – e.g. when the track number (\"01\") is in the artist field and artist + title are combined in the title field (\"Abc – Songname\")."),
                    T("Die Korrektur erfolgt immer beim Einlesen und verbessert sofort die Trefferquote bei MusicBrainz. Das Zurückschreiben in die Datei geschieht nur wenn diese Option eingeschaltet ist – beim nächsten Genre-Update.",
                      "The correction always happens at read time and immediately improves match rates with MusicBrainz. Writing back to the file only happens when this option is enabled – during the next genre update.")
                ),
            });

        // Six sections, one for each data source covered. The entry is listed second in the
        // settings group.
        AddPage(
            key: "providers",
            heading: L("Daten-Anbieter", "Data Providers"),
            sections: new[]
            {
                S("Vorhandenes Jahr-Tag", "Existing Year Tag",
                    B("Wenn die Datei bereits ein gültiges Jahr-Tag hat, wird dieses direkt verwendet – keine externe Datenbankabfrage nötig.",
                      "If the file already has a valid year tag, it is used directly – no external database query needed."),
                    T("Das spart Zeit und API-Anfragen bei bereits gut getaggten Bibliotheken. Standard: eingeschaltet.",
                      "This saves time and API calls for already well-tagged libraries. Default: on.")
                ),
                S("KI-Anbieter", "AI Provider",
                    B("Verfügbare Anbieter: Claude (Anthropic), ChatGPT (OpenAI), Ollama (lokal), LM Studio (lokal), Benutzerdefiniert (OpenAI-kompatibler Endpunkt).",
                      "Available providers: Claude (Anthropic), ChatGPT (OpenAI), Ollama (local), LM Studio (local), Custom (OpenAI-compatible endpoint)."),
                    N("Claude und OpenAI benötigen einen API-Schlüssel. Ollama und LM Studio laufen lokal ohne Schlüssel, müssen aber gestartet sein.",
                      "Claude and OpenAI require an API key. Ollama and LM Studio run locally without a key but must be running."),
                    T("Mit \"Verbindung testen\" prüfen ob der Anbieter erreichbar ist, bevor die Verarbeitung gestartet wird.",
                      "Use \"Test Connection\" to check whether the provider is reachable before starting processing."),
                    B("Mit \"Modelle abrufen\" wird die Liste der verfügbaren Modelle live vom Anbieter geladen.",
                      "\"Fetch Models\" loads the list of available models live from the provider.")
                ),
                S("MusicBrainz", "MusicBrainz",
                    B("Kostenlose offene Musikdatenbank, kein API-Schlüssel erforderlich.",
                      "Free open music database, no API key required."),
                    B("Wird als erste externe Quelle für Jahr und Genre abgefragt. Sehr gute Abdeckung für ältere und klassische Releases.",
                      "Used as the first external source for year and genre. Very good coverage for older and classic releases.")
                ),
                S("Spotify", "Spotify",
                    B("Besonders stark bei aktuellen und modernen Releases für die Jahres-Ermittlung.",
                      "Especially strong for year lookup of current and recent releases."),
                    N("Eigene App-Registrierung erforderlich: Spotify erlaubt keine geteilten App-Zugänge. Einmalig kostenlos unter developer.spotify.com eine eigene App anlegen und Client ID + Client Secret in den Einstellungen eintragen.",
                      "Own app registration required: Spotify does not allow shared app credentials. Register your own free app once at developer.spotify.com and enter Client ID + Client Secret in Settings."),
                    N("Genres sind Künstler-Ebene, nicht Track-Ebene: ein Künstler bekommt z.B. \"electronic\", egal ob der Track Tech House, Techno oder Ambient ist. Für präzise DJ-Genres ist Discogs besser geeignet.",
                      "Genres are artist-level, not track-level: an artist gets e.g. \"electronic\" regardless of whether the track is Tech House, Techno or Ambient. For precise DJ genres Discogs is the better choice.")
                ),
                S("Discogs", "Discogs",
                    B("Besonders stark für elektronische Musik: House, Techno, Tech House, EDM. Liefert präzise Style-Tags auf Track-Ebene aus einer community-gepflegten Datenbank (z.B. \"Tech House\", \"Deep House\", \"Detroit Techno\").",
                      "Especially strong for electronic music: House, Techno, Tech House, EDM. Returns precise style tags at track level from a community-maintained database (e.g. \"Tech House\", \"Deep House\", \"Detroit Techno\")."),
                    T("Kein API-Schlüssel erforderlich – DJ Music Tagger ist als Discogs-App registriert und nutzt automatisch 60 Anfragen/Min.",
                      "No API key required – DJ Music Tagger is registered as a Discogs app and automatically uses 60 requests/min.")
                ),
                S("Last.fm", "Last.fm",
                    B("Dient ausschließlich als Genre-Quelle (kein Jahr-Lookup). Nutzt Hördaten der Community zur Genre-Einschätzung.",
                      "Used exclusively as a genre source (no year lookup). Uses community listening data for genre classification."),
                    N("Erfordert einen kostenlosen API-Schlüssel unter last.fm/api.",
                      "Requires a free API key from last.fm/api.")
                ),
            });

        // Three sections. The numbered steps are ordinary bullets whose numbers are part of the
        // text, so reordering the calls does not renumber them.
        AddPage(
            key: "year-detection",
            heading: L("Wie wird das Jahr ermittelt?", "How is the year determined?"),
            sections: new[]
            {
                S("Reihenfolge der Quellen", "Source Order",
                    B("1. Vorhandenes Jahr-Tag: wenn aktiviert und das Tag einen plausiblen Wert enthält, wird dieser direkt verwendet.",
                      "1. Existing year tag: if enabled and the tag contains a plausible value, it is used directly."),
                    B("2. MusicBrainz: Suche nach Titel und Interpret. Liefert Jahr und ggf. Genre in einem Aufruf.",
                      "2. MusicBrainz: search by title and artist. Returns year and optionally genre in one call."),
                    B("3. Spotify: wenn MusicBrainz kein Jahr liefert und Spotify aktiviert ist, wird Spotify als nächste Jahr-Quelle verwendet – besonders stark bei aktuellen Releases.",
                      "3. Spotify: if MusicBrainz returns no year and Spotify is enabled, Spotify is used as the next year source – especially strong for recent releases."),
                    B("4. KI-Anbieter: wenn MusicBrainz und Spotify kein Jahr liefern, wird der konfigurierte KI-Anbieter befragt.",
                      "4. AI provider: if MusicBrainz and Spotify return no year, the configured AI provider is queried."),
                    T("5. Retry mit bereinigtem Titel: bei Titeln mit Zusätzen wie \"(Radio Edit)\" oder \"[Extended Mix]\" wird automatisch ein zweiter Versuch bei MusicBrainz und der KI mit dem bereinigten Titel gestartet.",
                      "5. Retry with cleaned title: for titles with additions like \"(Radio Edit)\" or \"[Extended Mix]\", a second attempt with MusicBrainz and AI is automatically started using the cleaned title.")
                ),
                S("Genre-Ermittlung", "Genre Lookup",
                    N("Genre wird nur ermittelt wenn \"Genre ermitteln\" in den Einstellungen aktiviert ist.",
                      "Genre is only determined if \"Look up genre\" is enabled in Settings."),
                    B("Quellen-Reihenfolge: MusicBrainz (falls bereits mitgeliefert) → Discogs (sofern aktiviert) → Spotify (sofern aktiviert) → Last.fm (sofern aktiviert) → KI.",
                      "Source order: MusicBrainz (if already supplied) → Discogs (if enabled) → Spotify (if enabled) → Last.fm (if enabled) → AI."),
                    N("Wenn das Jahr bereits aus dem vorhandenen Tag stammt, wird das Genre über Discogs, Spotify, Last.fm oder KI nachgeschlagen.",
                      "If the year already comes from an existing tag, the genre is looked up via Discogs, Spotify, Last.fm or AI.")
                ),
                S("Titelbereinigung", "Title Cleanup",
                    B("Bekannte Titelzusätze wie \"Radio Edit\", \"Extended Mix\", \"Remastered\", \"Bootleg\", \"Live\" usw. werden automatisch erkannt und bei einem Wiederholungsversuch entfernt.",
                      "Known title additions such as \"Radio Edit\", \"Extended Mix\", \"Remastered\", \"Bootleg\", \"Live\" etc. are automatically detected and removed on a retry attempt."),
                    T("Die Bereinigung betrifft nur die Datenbanksuche – der Titel in der Datei selbst wird nicht verändert.",
                      "The cleanup only affects the database search – the title in the file itself is not changed.")
                ),
            });

        // Five sections. Although it is declared late here, it appears second in the list, because
        // BuildNavigation puts it in the first group.
        AddPage(
            key: "license",
            heading: L("Lizenz & Aktivierung", "License & Activation"),
            sections: new[]
            {
                S("Trial-Version", "Trial Version",
                    B("DJ Music Tagger kann ohne Lizenz als Trial-Version genutzt werden. Die Anzahl der verarbeitbaren Titel ist dabei begrenzt.",
                      "DJ Music Tagger can be used without a license as a trial version. The number of tracks that can be processed is limited."),
                    T("Der aktuelle Trial-Stand wird am unteren Rand der App als Fortschrittsbalken angezeigt.",
                      "The current trial status is shown at the bottom of the app as a progress bar."),
                    N("Sobald das Trial-Limit erreicht ist, kann die App nicht mehr zum Verarbeiten von Titeln genutzt werden. Eine Lizenz ist dann erforderlich.",
                      "Once the trial limit is reached, the app can no longer be used to process tracks. A license is then required.")
                ),
                S("Lizenz erwerben", "Purchasing a License",
                    B("Eine Lizenz kann auf der offiziellen Website erworben werden: vendor-site.example",
                      "A license can be purchased on the official website: vendor-site.example"),
                    T("Nach dem Kauf erhältst du per E-Mail einen Lizenzschlüssel. Bewahre diesen Schlüssel sicher auf.",
                      "After purchase you will receive a license key by email. Keep this key in a safe place."),
                    B("Eine Lizenz erlaubt die Aktivierung auf mehreren PCs. Weitere Informationen dazu auf vendor-site.example.",
                      "A license allows activation on multiple PCs. For more details visit vendor-site.example.")
                ),
                S("Lizenz aktivieren", "Activating a License",
                    B("Einstellungen öffnen -> Tab \"Info\" -> Bereich \"Lizenz\" -> Button \"Aktivieren\".",
                      "Open Settings -> Tab \"Info\" -> \"License\" section -> button \"Activate\"."),
                    B("Den Lizenzschlüssel in das Eingabefeld einfügen und \"Aktivieren\" drücken.",
                      "Paste the license key into the input field and press \"Activate\"."),
                    N("Für die Aktivierung ist eine Internetverbindung erforderlich. Nach erfolgreicher Aktivierung arbeitet die App 7 Tage auch offline.",
                      "An internet connection is required for activation. After successful activation the app works offline for 7 days.")
                ),
                S("Lizenz auf einen anderen PC übertragen", "Moving a License to Another PC",
                    B("Einstellungen -> Tab \"Info\" -> Bereich \"Lizenz\" -> \"Deaktivieren\". Danach ist der Schlüssel wieder frei und kann auf einem anderen PC aktiviert werden.",
                      "Settings -> Tab \"Info\" -> \"License\" section -> \"Deactivate\". The key is then free to be activated on another PC."),
                    N("Die Deaktivierung erfordert ebenfalls eine Internetverbindung.",
                      "Deactivation also requires an internet connection.")
                ),
                S("Häufige Probleme bei der Aktivierung", "Common Activation Issues",
                    B("\"Aktivierung fehlgeschlagen\": Lizenzschlüssel auf Tippfehler oder führende/nachfolgende Leerzeichen prüfen.",
                      "\"Activation failed\": check the license key for typos or leading/trailing spaces."),
                    B("\"Keine Verbindung\": Internetverbindung prüfen. Firewalls oder VPNs können die Verbindung zum Lizenzserver blockieren.",
                      "\"No connection\": check your internet connection. Firewalls or VPNs may block the connection to the license server."),
                    T("Bei weiteren Problemen wende dich über vendor-site.example an den Support.",
                      "For further issues contact support at vendor-site.example.")
                ),
            });

        // Six sections with one or two items each. The first section holds only a tip, so a
        // section does not have to start with a bullet.
        AddPage(
            key: "faq",
            heading: L("Häufige Fragen", "FAQ"),
            sections: new[]
            {
                S("Neue Tags sind in der DJ-Software nicht sichtbar", "New Tags Not Visible in DJ Software",
                    T("DJ-Software wie rekordbox, Serato oder Traktor cachen Metadaten. Den betreffenden Ordner in der Software neu einlesen oder die Anwendung neu starten.",
                      "DJ software such as rekordbox, Serato or Traktor caches metadata. Re-import the affected folder in the software or restart the application.")
                ),
                S("Eine Datei hat Status \"Nicht gefunden\"", "A File Has Status \"Not Found\"",
                    B("Der Titel wurde weder in MusicBrainz noch durch die KI erkannt. Über Rechtsklick -> \"Jahr manuell eingeben\" kann das Jahr von Hand eingetragen werden.",
                      "The title was not recognised in MusicBrainz or by the AI. Right-click -> \"Enter year manually\" to enter the year by hand."),
                    B("Alternativ den Problem-Dialog nutzen (orangefarbener Button in der Toolbar nach der Verarbeitung).",
                      "Alternatively, use the problem dialog (orange button in the toolbar after processing).")
                ),
                S("Eine Datei wird immer übersprungen", "A File Is Always Skipped",
                    B("Dateien mit dem Status \"Übersprungen\" haben bereits ein vollständiges Jahrzehnt-Label im Genre-Tag und werden nicht erneut verarbeitet.",
                      "Files with status \"Skipped\" already have a complete decade label in the genre tag and will not be processed again."),
                    N("Um sie neu zu verarbeiten, das vorhandene Jahrzehnt-Label manuell aus dem Genre-Tag entfernen.",
                      "To reprocess them, manually remove the existing decade label from the genre tag.")
                ),
                S("OGG/OPUS/WMA werden orange dargestellt", "OGG/OPUS/WMA Shown in Orange",
                    B("Diese Formate können von DJ Music Tagger gelesen, aber nicht beschrieben werden. Das Schreiben der Tags ist technisch nicht unterstützt.",
                      "These formats can be read by DJ Music Tagger but not written. Writing tags is technically not supported.")
                ),
                S("Verbindungstest schlägt fehl", "Connection Test Fails",
                    B("API-Schlüssel auf führende oder nachfolgende Leerzeichen prüfen.",
                      "Check the API key for leading or trailing spaces."),
                    N("Bei Ollama oder LM Studio: die Server-Anwendung muss gestartet sein bevor DJ Music Tagger verwendet wird.",
                      "For Ollama or LM Studio: the server application must be running before using DJ Music Tagger.")
                ),
                S("Genre-Zuordnungen werden nicht angewendet", "Genre Mappings Not Applied",
                    B("Prüfen ob \"Genre-Zuordnungen anwenden\" in den Einstellungen aktiviert ist.",
                      "Check whether \"Apply genre mappings\" is enabled in Settings."),
                    B("Die Quellbezeichnung in der Tabelle muss dem von MusicBrainz, Discogs, Last.fm oder der KI gelieferten Wert entsprechen. Groß-/Kleinschreibung wird ignoriert.",
                      "The source label in the table must match the value returned by MusicBrainz, Discogs, Last.fm or the AI. Case is ignored.")
                ),
            });
    }

    /// <summary>
    /// Fills the list in display order: four disabled group headers, each followed by its page
    /// entries. Each AddItem key here matches one AddPage key, and each call also records the
    /// heading icon for that key.
    /// </summary>
    private void BuildNavigation()
    {
        // The header goes first so the entries after it belong to it visually. Headers have no
        // key, and the selection handler ignores them.
        AddGroupHeader(L("Einstieg", "Getting Started"));
        // Becomes index 1, the entry ApplyTranslations selects on first open.
        AddItem("first-start", L("Erster Start", "Getting Started"), SymbolRegular.BookmarkMultiple20);
        // The navigation text is passed separately from the page heading. Here both read the same,
        // but nothing ties the two together.
        AddItem("license", L("Lizenz & Aktivierung", "License & Activation"), SymbolRegular.Key20);

        // Second group. Its three entries become indexes 4 to 6.
        AddGroupHeader(L("Modi", "Modes"));
        AddItem("manual-mode", L("Manueller Modus", "Manual Mode"), SymbolRegular.TableSimple20);
        AddItem("auto-mode", L("Auto-Modus", "Auto Mode"), SymbolRegular.Rocket20);
        // The key string must match the AddPage call for the XML-mode page exactly, including
        // case, because the dictionary uses default string comparison.
        AddItem("rekordbox", L("Rekordbox XML-Modus", "Rekordbox XML Mode"), SymbolRegular.ArrowSync20);

        // Third group. Its three entries become indexes 8 to 10.
        AddGroupHeader(L("Einstellungen", "Settings"));
        AddItem("config", L("Programmkonfiguration", "App Configuration"), SymbolRegular.Settings20);
        AddItem("providers", L("Daten-Anbieter", "Data Providers"), SymbolRegular.Database20);
        // The label matches the page heading only because both call sites pass identical strings
        // to L.
        AddItem("year-detection", L("Wie wird das Jahr ermittelt?", "How is the year determined?"), SymbolRegular.CalendarQuestionMark24);

        // Fourth group. Its two entries are the last items in the list.
        AddGroupHeader(L("Support", "Support"));
        // The list shows this label, while the heading area shows the page's own heading, which
        // differs in English.
        AddItem("problems", L("Probleme auflösen", "Resolving Problems"), SymbolRegular.ErrorCircle24);
        // Last entry, index 13 of the fourteen list items.
        AddItem("faq", L("Häufige Fragen", "FAQ"), SymbolRegular.QuestionCircle24);
    }

    /// <summary>
    /// Adds a caption row that cannot be chosen. Setting IsEnabled to false stops the user from
    /// selecting it by click. It has no Tag, so if it is ever selected in code, the handler returns
    /// early and the display stays unchanged.
    /// </summary>
    private void AddGroupHeader(string text)
    {
        // The top margin of 12 separates the groups. Font size 11 and the secondary brush set the
        // caption apart from the clickable entries below it.
        NavigationList.Items.Add(new ListBoxItem
        {
            Content = text,
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Secondary,
            FontSize = 11,
            Margin = new Thickness(0, 12, 0, 2),
        });
    }

    /// <summary>
    /// Adds one clickable entry and records its icon. The same key must also be present in _pages
    /// by the time the entry is selected, since the handler looks the page up only then.
    /// </summary>
    private void AddItem(string key, string text, SymbolRegular icon)
    {
        // Stored so the handler can show the same symbol beside the page heading. The icon inside
        // the list entry is never read back.
        _pageIcons[key] = icon;

        // The entry's content is an icon-plus-text panel rather than a string, so the key is
        // carried in Tag, not in Content.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // The icon uses the fixed navigation size and the muted secondary brush, with 8 units of
        // space before the label.
        panel.Children.Add(new SymbolIcon
        {
            Symbol = icon,
            FontSize = NavIconSize,
            Margin = new Thickness(0, 0, 8, 0),
            Foreground = ThemeBrushes.Secondary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Written with the full namespace because both System.Windows.Controls and Wpf.Ui.Controls
        // are imported, and the short name TextBlock would be ambiguous between them.
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

        // Tag holds the page key. ApplyTranslations and the selection handler both identify
        // entries only by this value.
        NavigationList.Items.Add(new ListBoxItem { Content = panel, Tag = key });
    }

    /// <summary>
    /// Font size for the icons in the list. It is declared after its use, which C# allows for
    /// members. The heading icon has its own size of 24, set in the markup.
    /// </summary>
    private const double NavIconSize = 15;

    /// <summary>
    /// Shows the page for the newly selected entry. Both guards return silently: the first when the
    /// selection is empty or has no string Tag, the second when the key has no page. In either case
    /// the previous heading and sections stay on screen.
    /// </summary>
    private void NavigationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The property pattern matches only a ListBoxItem whose Tag is a string, and binds that
        // string to key in the same step.
        if (NavigationList.SelectedItem is not ListBoxItem { Tag: string key }) return;
        if (!_pages.TryGetValue(key, out var page)) return;

        // The heading comes from the page, not from the text of the list entry.
        PageHeading.Text = page.Heading;
        // An optional lookup. Without a stored icon, the previous symbol stays in place while the
        // heading changes.
        if (_pageIcons.TryGetValue(key, out var icon))
        {
            PageHeadingIcon.Symbol = icon;
        }
        // Replacing ItemsSource regenerates every section and item from the templates, so the
        // HelpItem properties such as LabelText and AccentBrush are read again at this point.
        SectionsList.ItemsSource = page.Sections;
    }
}
