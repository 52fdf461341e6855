/*
 * Holds the file list and the state of the manual tagging screen. It scans a folder or dropped
 * paths into Files in batches, shows them through a sorted and filtered view, runs throttled year
 * lookups, writes genre tags for selected files and restores the last write batch. Counters are
 * not stored: each is recomputed from Files when read, and RaiseCountsChanged tells bindings to
 * read them again after batches, status changes and settings saves. IsBusy gates the commands, and
 * one shared CancellationTokenSource field serves scan, add, lookup and write runs. A scan
 * generation number lets a newer scan or LoadDirectoryAsync turn an older scan's cleanup into a
 * no-op.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;

namespace DJMusicTagger.App.ViewModels;

public sealed class ManualModeViewModel : ViewModelBase
{
    /// <summary>
    /// Scanning, year lookups, tag writes and undo go through these three instances, which this
    /// view model creates for itself.
    /// </summary>
    private readonly FileScannerService _scanner = new();
    private readonly YearLookupService _lookup = new();
    private readonly TagUpdateService _updater = new();

    /// <summary>
    /// Files is the one source list; the view and every counter below are derived from it, so
    /// changes must go through Files to show up.
    /// </summary>
    public BulkObservableCollection<MusicFile> Files { get; } = new();
    /// <summary>
    /// The default view is shared by every binding to Files, so the filter and sort set in the
    /// constructor apply wherever Files is bound.
    /// </summary>
    public ICollectionView FilteredFiles { get; }

    private string _directoryPath = "";
    /// <summary>
    /// Changed by LoadDirectoryAsync and Clear; ScanCommand stays disabled while this is empty.
    /// </summary>
    public string DirectoryPath { get => _directoryPath; private set => SetField(ref _directoryPath, value); }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        // SetField returns true only on a real change, so retyping the same text does not re-run
        // the filter; an empty string turns the text filter off.
        set { if (SetField(ref _searchText, value)) FilteredFiles.Refresh(); }
    }

    private bool _onlyProblems;
    public bool OnlyProblems
    {
        get => _onlyProblems;
        set { if (SetField(ref _onlyProblems, value)) FilteredFiles.Refresh(); }
    }

    // Year filter preset. Index 0 shows all, 1 only matches, 2 only mismatches.
    // Only meaningful when comparison is active.
    private int _yearPresetIndex;
    public int YearPresetIndex
    {
        get => _yearPresetIndex;
        // FilterPredicate acts only on 1 and 2, so any other index behaves like 0.
        set { if (SetField(ref _yearPresetIndex, value)) FilteredFiles.Refresh(); }
    }

    // True when the existing-year tag is the comparison reference, enabling the year filter
    // and the S/D counters. Live, so toggling the setting refreshes the toolbar.
    public bool ComparisonActive => !App.Settings.UseExistingYearTag;

    // Mirrors the write-decade-to-genre setting. Live property, so toggling it updates the Dekade
    // column immediately instead of waiting for a column rebuild.
    public bool ShowDecadeColumn => App.Settings.WriteDecadeToGenre;

    /// <summary>
    /// Reads and writes go straight to App.Settings, and an equal value returns before Save. This
    /// setter raises no PropertyChanged itself; OnSettingsSaved raises it when AppSettings.Saved
    /// fires.
    /// </summary>
    public bool IncludeSubfolders
    {
        get => App.Settings.IncludeSubfolders;
        set
        {
            if (App.Settings.IncludeSubfolders == value) return;
            App.Settings.IncludeSubfolders = value;
            App.Settings.Save();
        }
    }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // The notifications below run even when SetField reports no change, so setting IsBusy to
        // its current value still re-evaluates the commands and the two button visibilities.
        private set
        {
            SetField(ref _isBusy, value);
            RaiseCommandsChanged();
            OnPropertyChanged(nameof(ShowProblemsButton));
            OnPropertyChanged(nameof(ShowUndoButton));
        }
    }

    private string _statusMessage = "";
    public string StatusMessage { get => _statusMessage; private set => SetField(ref _statusMessage, value); }

    private bool _canUndo;
    public bool CanUndo
    {
        get => _canUndo;
        // Like IsBusy, this raises command state and ShowUndoButton whether or not the value
        // changed.
        private set
        {
            SetField(ref _canUndo, value);
            RaiseCommandsChanged();
            OnPropertyChanged(nameof(ShowUndoButton));
        }
    }

    // The Problems bar lists files the user should look at before the run. It is shown whenever
    // such a file exists and hidden entirely when all files are clean.
    public event Action<IReadOnlyList<MusicFile>>? ProblemsFound;

    /// <summary>
    /// Hands subscribers a snapshot list of the problematic files; with none, the event is not
    /// raised, so handlers never receive an empty list from here.
    /// </summary>
    public void ResolveProblemFiles()
    {
        if (!HasProblems) return;
        ProblemsFound?.Invoke(Files.Where(f => f.Status.IsProblematic).ToList());
    }

    // Counts shown in the toolbar
    public bool HasFiles => Files.Count > 0;
    /// <summary>
    /// Each of these getters walks the whole of Files on every read, and RaiseCountsChanged makes
    /// bindings read all of them at once.
    /// </summary>
    public int TotalCount => Files.Count;
    public int YearsFoundCount => Files.Count(f => f.EffectiveYear != null);
    public int NotFoundCount => Files.Count(f => f.Status.Kind == ProcessingStatusKind.YearNotFound);
    /// <summary>
    /// With comparison off, both counts are 0, which also makes ShowComparisonCounts false.
    /// </summary>
    public int SameYearCount => ComparisonActive ? Files.Count(f => f.YearComparison == YearComparison.Same) : 0;
    public int DifferentYearCount => ComparisonActive ? Files.Count(f => f.YearComparison == YearComparison.Different) : 0;
    public bool ShowComparisonCounts => ComparisonActive && (SameYearCount + DifferentYearCount) > 0;
    public int GenreFoundCount => Files.Count(f => f.DiscoveredGenre != null);
    public int UpdatedCount => Files.Count(f => f.Status.Kind == ProcessingStatusKind.Updated);
    public int SkippedCount => Files.Count(f => f.Status.Kind == ProcessingStatusKind.AlreadyHasDecade);
    public int ErrorsCount => Files.Count(f => f.Status.Kind == ProcessingStatusKind.Error);
    /// <summary>
    /// Also the canExecute input for UpdateSelectedCommand, which is why selection changes raise
    /// command state.
    /// </summary>
    public int SelectedCount => Files.Count(f => f.IsSelected);
    public int ProblemFilesCount => Files.Count(f => f.Status.IsProblematic);
    public bool HasProblems => ProblemFilesCount > 0;

    // Buttons hide while a run is busy, on top of their canExecute.
    public bool ShowProblemsButton => HasProblems && !IsBusy;
    public bool ShowUndoButton => CanUndo && !IsBusy;

    public RelayCommand ScanCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand StartLookupCommand { get; }
    public RelayCommand UpdateSelectedCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand CancelCommand { get; }

    public ManualModeViewModel()
    {
        // The view is obtained before anything is added to Files, so the filter and the Title sort
        // are in place for the first batch.
        FilteredFiles = CollectionViewSource.GetDefaultView(Files);
        FilteredFiles.Filter = FilterPredicate;
        FilteredFiles.SortDescriptions.Add(new SortDescription(nameof(MusicFile.Title), ListSortDirection.Ascending));

        // Files can also be changed directly, which must still drive the toolbar counters and
        // keep the per-file subscriptions healthy.
        Files.CollectionChanged += (_, e) =>
        {
            // Counters/refresh run once per batch; per-add notifications are suppressed below.
            if (!_bulkLoading)
            {
                RaiseCountsChanged();
            }
            // When the event lists its items, added files get FileOnPropertyChanged attached and
            // removed ones lose it. ClearFiles detaches handlers itself before clearing rather
            // than relying on OldItems.
            if (e.NewItems != null)
            {
                foreach (MusicFile f in e.NewItems) f.PropertyChanged += FileOnPropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (MusicFile f in e.OldItems) f.PropertyChanged -= FileOnPropertyChanged;
            }
        };

        // The lambdas wrap the async methods; a command runs its method without the caller
        // awaiting it, so each method checks its own guards again.
        ScanCommand = new RelayCommand(async () => await ScanAsync(), () => !IsBusy && DirectoryPath.Length > 0);
        ClearCommand = new RelayCommand(Clear, () => !IsBusy && Files.Count > 0);
        StartLookupCommand = new RelayCommand(async () => await StartLookupAsync(), () => !IsBusy && Files.Count > 0);
        // Enabled by any selection, although UpdateSelectedAsync then narrows the targets further
        // and may write nothing.
        UpdateSelectedCommand = new RelayCommand(async () => await UpdateSelectedAsync(), () => !IsBusy && SelectedCount > 0);
        UndoCommand = new RelayCommand(async () => await UndoLastWriteAsync(), () => CanUndo && !IsBusy);
        // Cancel is only offered while a run holds IsBusy.
        CancelCommand = new RelayCommand(CancelOperation, () => IsBusy);

        // Toggling comparison / decade in Settings changes how counters and row colors read.
        // Saved can fire on a background thread, so marshal to the UI thread.
        AppSettings.Saved += OnSettingsSaved;
    }

    private void OnSettingsSaved()
    {
        void Apply()
        {
            // The settings are not bindable properties, so re-evaluate YearComparison
            // explicitly and repaint. Without this, flipping a setting would not change row colors
            // until the next edit on each file.
            foreach (var file in Files) file.RefreshYearComparison();

            // Comparison just got turned off, so any active match/mismatch filter is meaningless
            // and would otherwise hide rows that the year column still colors.
            if (!ComparisonActive) _yearPresetIndex = 0;

            OnPropertyChanged(nameof(YearPresetIndex));
            OnPropertyChanged(nameof(ComparisonActive));
            OnPropertyChanged(nameof(ShowDecadeColumn));
            OnPropertyChanged(nameof(IncludeSubfolders));
            RaiseCountsChanged();
            // Re-runs FilterPredicate, which now reads the new ComparisonActive value.
            FilteredFiles.Refresh();
        }

        // With no Application or dispatcher, or when already on the UI thread, Apply runs inline;
        // otherwise it is queued on the UI thread and the returned operation is not awaited.
        if (Application.Current?.Dispatcher is not { } dispatcher || dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            _ = dispatcher.InvokeAsync(Apply);
        }
    }

    /// <summary>
    /// Selection changes refresh only SelectedCount and command state. Status and DiscoveredGenre
    /// changes refresh all counters. Other properties such as Genre or Year raise nothing here, so
    /// counters that depend on them refresh at the end of the run that changed them.
    /// </summary>
    private void FileOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MusicFile.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedCount));
            RaiseCommandsChanged();
        }
        else if (e.PropertyName is nameof(MusicFile.Status) or nameof(MusicFile.DiscoveredGenre))
        {
            RaiseCountsChanged();
        }
    }

    /// <summary>
    /// Checks run in order and the first failing one hides the row; items that are not MusicFile
    /// are hidden. The year preset is ignored while comparison is off.
    /// </summary>
    private bool FilterPredicate(object obj)
    {
        if (obj is not MusicFile file) return false;
        if (OnlyProblems && !file.Status.IsProblematic) return false;
        if (ComparisonActive)
        {
            if (YearPresetIndex == 1 && file.YearComparison != YearComparison.Same) return false;
            if (YearPresetIndex == 2 && file.YearComparison != YearComparison.Different) return false;
        }

        if (SearchText.Length > 0)
        {
            var query = SearchText;
            // Case-insensitive substring match over five fields, so the query "drum" shows a file
            // whose Genre is "90s Drum and Bass".
            return file.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || file.Artist.Contains(query, StringComparison.OrdinalIgnoreCase)
                || file.Album.Contains(query, StringComparison.OrdinalIgnoreCase)
                || file.Genre.Contains(query, StringComparison.OrdinalIgnoreCase)
                || file.FileName.Contains(query, StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }

    /// <summary>
    /// Resets the screen for a new folder without scanning it; ScanCommand starts the scan later.
    /// It completes synchronously and returns a finished task.
    /// </summary>
    public Task LoadDirectoryAsync(string path)
    {
        CancelOperation();
        _scanGeneration++;   // a running scan must not override this
        IsBusy = false;      // breaks the re-entry guard in ScanAsync
        StatusMessage = "";
        DirectoryPath = path;
        // ClearFiles keeps the per-file handlers in step, and CanUndo is dropped because the
        // restore set no longer matches what is shown.
        ClearFiles();
        CanUndo = false;
        RaiseCountsChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Merges dropped folders and files into the current list instead of replacing it. It returns
    /// at once while busy. It notes the scan generation, so after a LoadDirectoryAsync meanwhile
    /// its last partial batch stays out of the new folder's list.
    /// </summary>
    public async Task AddPathsAsync(IEnumerable<string> paths)
    {
        if (IsBusy) return;
        CancelOperation();
        var generation = _scanGeneration;
        IsBusy = true;
        StatusMessage = Translations.L("Lese Dateien…", "Reading files…");
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        try
        {
            var collected = new List<string>();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    var recursive = App.Settings.IncludeSubfolders;
                    FileScannerService.LogScan(path, recursive);
                    // Folders are enumerated on the thread pool with the current IncludeSubfolders
                    // value; recursive is copied to a local for the closure.
                    collected.AddRange(await Task.Run(() => _scanner.EnumerateAudioFiles(path, recursive, token), token));
                }
                else if (File.Exists(path))
                {
                    // Normalises the extension before the set lookup, so "Song.MP3" is checked as
                    // "mp3".
                    var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
                    if (AudioFormatExtensions.SupportedExtensions.Contains(ext)) collected.Add(path);
                }
            }

            // The set is built once from the loaded files, and matching ignores case, so a loaded
            // "D:\Music\a.mp3" keeps a dropped "d:\music\A.MP3" out.
            var existing = new HashSet<string>(Files.Select(f => f.FilePath), StringComparer.OrdinalIgnoreCase);
            var newPaths = collected.Where(p => !existing.Contains(p)).ToList();
            var batch = new List<MusicFile>(ScanBatchSize);
            foreach (var path in newPaths)
            {
                // Cancellation is checked before and after each read, so a file read while
                // cancelling is dropped. After the loop ends, the files already in the partial
                // batch are still added below, unless a new folder was loaded meanwhile.
                if (token.IsCancellationRequested) break;
                var file = await _scanner.TryReadFileAsync(path);
                if (token.IsCancellationRequested) break;
                if (file != null) batch.Add(file);
                if (batch.Count >= ScanBatchSize)
                {
                    AddBatch(batch);
                    batch.Clear();
                }
            }
            if (generation == _scanGeneration) AddBatch(batch);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLogger.Shared.Log($"LESEN FEHLER: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}", DebugLogger.Level.Error);
        }
        finally
        {
            // After a new folder was loaded meanwhile, its scan's busy flag and status stay.
            if (generation == _scanGeneration)
            {
                IsBusy = false;
                StatusMessage = "";
            }
            RaiseCountsChanged();
        }
    }

    // Each scan is stamped with a generation so an older, still-unwinding scan never clears a
    // newer one's IsBusy, repopulates after Clear(), or reports its own tail as the current status.
    private int _scanGeneration;

    /// <summary>
    /// Replaces Files with the contents of DirectoryPath. It cancels any previous run and takes a
    /// new generation number before clearing, so the older run's finally block skips its cleanup.
    /// </summary>
    private async Task ScanAsync()
    {
        if (DirectoryPath.Length == 0) return;
        CancelOperation();
        var generation = ++_scanGeneration;
        IsBusy = true;
        StatusMessage = Translations.L("Scanne Verzeichnis…", "Scanning directory…");
        ClearFiles();

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Captured once, so a DirectoryPath change during the scan does not redirect it.
        var directory = DirectoryPath;
        try
        {
            var recursive = App.Settings.IncludeSubfolders;
            FileScannerService.LogScan(directory, recursive);
            var paths = await Task.Run(() => _scanner.EnumerateAudioFiles(directory, recursive, token), token);
            var total = paths.Count;
            var current = 0;
            var batch = new List<MusicFile>(ScanBatchSize);

            foreach (var path in paths)
            {
                if (token.IsCancellationRequested) break;
                var file = await _scanner.TryReadFileAsync(path);
                // current counts every path, including unreadable ones, while the status only
                // updates when a batch fills. With 1350 readable paths, it reads 100/1350,
                // 200/1350 … 1300/1350, and the last 50 are added silently after the loop.
                current++;
                if (token.IsCancellationRequested) break;
                if (file != null) batch.Add(file);

                if (batch.Count >= ScanBatchSize)
                {
                    AddBatch(batch);
                    batch.Clear();
                    StatusMessage = Translations.L($"Scanne… ({current}/{total})", $"Scanning… ({current}/{total})");
                }
            }

            // If cancellation just beat the loop, the post-loop add must not run: a cancelled
            // load leaves the UI empty.
            if (!token.IsCancellationRequested && generation == _scanGeneration)
            {
                AddBatch(batch);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLogger.Shared.Log($"SCAN FEHLER: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}", DebugLogger.Level.Error);
        }
        finally
        {
            // Only the newest scan tidies up. On cancellation it also removes the batches it
            // already added, which leaves the list empty.
            if (generation == _scanGeneration)
            {
                if (token.IsCancellationRequested) ClearFiles();
                IsBusy = false;
                StatusMessage = "";
                RaiseCountsChanged();
                RaiseCommandsChanged();
            }
        }
    }

    // True while a batch add is in flight: suppresses per-add count raises, so the counters
    // are raised once per batch.
    private bool _bulkLoading;
    /// <summary>
    /// Files are appended 100 at a time, so 1350 files arrive as 13 full batches plus one of 50.
    /// </summary>
    private const int ScanBatchSize = 100;
    /// <summary>
    /// Attaches handlers, then appends the whole batch while _bulkLoading mutes the per-event
    /// counter raise. The flag is reset in finally even if AddRange throws, and one
    /// RaiseCountsChanged follows. An empty batch changes nothing and raises nothing.
    /// </summary>
    private void AddBatch(List<MusicFile> batch)
    {
        if (batch.Count == 0) return;
        _bulkLoading = true;
        try
        {
            foreach (var file in batch) file.PropertyChanged += FileOnPropertyChanged;
            Files.AddRange(batch);
        }
        finally { _bulkLoading = false; }
        RaiseCountsChanged();
    }

    /// <summary>
    /// Detaches before clearing so removed files stop raising into this view model. DirectoryPath
    /// and CanUndo are left alone; Clear resets those.
    /// </summary>
    private void ClearFiles()
    {
        foreach (var file in Files) file.PropertyChanged -= FileOnPropertyChanged;
        Files.Clear();
    }

    /// <summary>
    /// The full reset behind ClearCommand, which can only run when not busy.
    /// </summary>
    private void Clear()
    {
        ClearFiles();
        DirectoryPath = "";
        CanUndo = false;
        RaiseCountsChanged();
    }

    private async Task StartLookupAsync()
    {
        if (Files.Count == 0 || IsBusy) return;

        // Selection narrows the run. With 3 of 500 files ticked, only those 3 are processed; with
        // none ticked, all 500 are.
        var selected = Files.Where(f => f.IsSelected).ToList();
        var targets = selected.Count > 0 ? selected : Files.ToList();

        var settings = App.Settings;
        IsBusy = true;
        StatusMessage = "";
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Names the log session after the last folder segment: "C:\Music\House\" is trimmed to
        // "C:\Music\House", which gives "House". With no folder, a localized label is used
        // instead.
        var folder = DirectoryPath.Length > 0
            ? Path.GetFileName(DirectoryPath.TrimEnd(Path.DirectorySeparatorChar))
            : Translations.L("Manueller Modus", "Manual Mode");
        DebugLogger.Shared.StartSession(folder, targets.Count, settings);

        // Files whose Genre already carries a complete decade token need no lookup. This is
        // decided from Genre alone, never Year, so a bogus Year on a file with no Decade-Genre
        // still queues for lookup and rewrite.
        var lookupTargets = new List<MusicFile>();
        foreach (var file in targets)
        {
            // If ExtractDecade returns null for such a file, it gets no new status and is not
            // looked up either.
            if (file.HasCompleteDecadeInGenre)
            {
                var decade = DecadeCalculator.ExtractDecade(file.Genre, settings.DecadeRules);
                if (decade != null) file.Status = ProcessingStatus.AlreadyHasDecade(decade);
            }
            else lookupTargets.Add(file);
        }

        // Bounds how many lookups can be in flight at once across all files.
        var parallelism = Math.Max(1, settings.MaxConcurrent);
        using var semaphore = new SemaphoreSlim(parallelism);

        var done = 0;
        try
        {
            // Every lookup task starts at once and queues on the semaphore. The per-file catch
            // turns failures into an Error status, so a single bad file does not fault WhenAll.
            await Task.WhenAll(lookupTargets.Select(async file =>
            {
                try
                {
                    // Cancellation while waiting returns before the inner try, so no slot that was
                    // never taken is released and no progress is counted.
                    await semaphore.WaitAsync(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                try
                {
                    if (token.IsCancellationRequested) return;
                    file.Status = ProcessingStatus.LookingUp;

                    // The lookup gets no token, so cancellation takes effect only after it
                    // returns, and its result is then dropped.
                    var result = await _lookup.LookupYearAsync(file, settings);
                    var (year, originalYearForDecade, apiGenre, _) = result;
                    if (token.IsCancellationRequested) return;

                    // Suggestions are only kept when no year was found.
                    file.YearSuggestions = year != null ? Array.Empty<YearSuggestion>() : result.Suggestions;
                    file.DiscoveredYear = year;
                    file.DiscoveredGenre = apiGenre;
                    file.OriginalYearForDecade = originalYearForDecade;
                    file.Status = year is { } y ? ProcessingStatus.YearFound(y) : ProcessingStatus.YearNotFound;
                }
                catch (Exception ex)
                {
                    file.Status = ProcessingStatus.Error(ex.Message);
                }
                finally
                {
                    semaphore.Release();
                    // Lookups finish out of order, so the interlocked increment publishes the
                    // running done count.
                    var current = Interlocked.Increment(ref done);
                    // Example: with 120 lookup targets, the thirty-seventh lookup to finish shows
                    // "(37/120)", whatever its position in the list.
                    StatusMessage = Translations.L($"Ermittle Jahr… ({current}/{lookupTargets.Count})", $"Looking up year… ({current}/{lookupTargets.Count})");
                }
            }));
        }
        finally
        {
            // The refresh is needed because new statuses and years change which rows the filter
            // keeps.
            IsBusy = false;
            StatusMessage = "";
            RaiseCountsChanged();
            FilteredFiles.Refresh();
        }
    }

    /// <summary>
    /// Writes the years chosen for problem files one after another, as a single undo session. It
    /// checks IsBusy but neither sets it nor uses a token, so every entry is attempted.
    /// </summary>
    public async Task ApplyResolvedProblemFilesAsync(IReadOnlyList<(MusicFile File, int Year)> resolved)
    {
        if (IsBusy) return;
        // Opening the session first groups this batch's restore data into one undo set; CanUndo is
        // off until the writes finish.
        WriteUndoManager.Shared.BeginSession();
        CanUndo = false;
        foreach (var (file, year) in resolved)
        {
            // Assigned before the write because UpdateGenreAsync receives the file itself.
            file.ManualYear = year;
            var result = await _updater.UpdateGenreAsync(file, App.Settings);
            if (result.Success)
            {
                // Show the value that landed on disk, not a recomputation, so the column always
                // matches the Genre tag ("90s Drum and Bass" rather than a recomputed "90s").
                if (result.WrittenGenre != null) file.Genre = result.WrittenGenre;
                file.Year = year;   // Only earn the Year-column mark (✱ vs +) after a confirmed write.
                file.Status = ProcessingStatus.Updated;
            }
            else
            {
                file.Status = ProcessingStatus.Error(result.ErrorMessage ?? Translations.L("Unbekannter Fehler", "Unknown error"));
            }
        }
        // Taken from the manager rather than assumed true, so the undo button reflects what the
        // manager actually holds.
        CanUndo = WriteUndoManager.Shared.CanUndo;
        RaiseCountsChanged();
        FilteredFiles.Refresh();
    }

    /// <summary>
    /// Example: of 10 ticked files, 2 without any year and 3 already Updated are left out, so 5 are
    /// written. With none left, it returns before touching any state.
    /// </summary>
    private async Task UpdateSelectedAsync()
    {
        var targets = Files.Where(f => f.IsSelected && f.EffectiveYear != null && f.Status.Kind != ProcessingStatusKind.Updated).ToList();
        if (targets.Count == 0 || IsBusy) return;

        IsBusy = true;
        CanUndo = false;
        WriteUndoManager.Shared.BeginSession();   // one restore set for this bulk write
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            foreach (var file in targets)
            {
                // Cancellation is checked between files; a write already started runs to
                // completion.
                if (token.IsCancellationRequested) break;
                var result = await _updater.UpdateGenreAsync(file, App.Settings);
                if (result.Success)
                {
                    // Assign Year before Status so the Year-column mark reflects the fresh value.
                    if (result.WrittenGenre != null) file.Genre = result.WrittenGenre;
                    if (file.EffectiveYear is int effectiveYear) file.Year = effectiveYear;
                    file.Status = ProcessingStatus.Updated;
                }
                else
                {
                    file.Status = ProcessingStatus.Error(result.ErrorMessage ?? Translations.L("Unbekannter Fehler", "Unknown error"));
                }
            }
        }
        finally
        {
            // CanUndo is set before IsBusy clears, so the undo button reappears with the new
            // session's state.
            CanUndo = WriteUndoManager.Shared.CanUndo;
            IsBusy = false;
            RaiseCountsChanged();
            FilteredFiles.Refresh();
        }
    }

    /// <summary>
    /// Restores the last write session through the updater, then puts the restored Genre back on
    /// matching loaded files. Paths are compared with exact string equality, and entries for files
    /// no longer loaded only change the disk.
    /// </summary>
    private async Task UndoLastWriteAsync()
    {
        if (!CanUndo || IsBusy) return;
        IsBusy = true;
        try
        {
            var result = await _updater.UndoLastSessionAsync();
            foreach (var entry in result.RestoredEntries)
            {
                var file = Files.FirstOrDefault(f => f.FilePath == entry.Path);
                if (file != null)
                {
                    file.Genre = entry.OriginalGenre;
                    // The status goes back to YearFound when a year is still known and to Pending
                    // otherwise, which makes the file eligible for UpdateSelectedAsync again.
                    file.Status = file.EffectiveYear != null ? ProcessingStatus.YearFound(file.EffectiveYear.Value) : ProcessingStatus.Pending;
                }
            }
            // Cleared after any undo run, even a partly failed one; the message below is set only
            // when some restores failed.
            CanUndo = false;

            if (result.Failed > 0)
            {
                StatusMessage = Translations.L($"{result.Restored} Dateien wiederhergestellt, {result.Failed} Fehler.", $"{result.Restored} files restored, {result.Failed} errors.");
            }
        }
        finally
        {
            IsBusy = false;
            RaiseCountsChanged();
            FilteredFiles.Refresh();
        }
    }

    /// <summary>Applies a manually entered Jahr and flips the status to Jahr gefunden.</summary>
    public void SetManualYear(MusicFile file, int? year)
    {
        // A null year clears ManualYear but leaves Status as it was.
        file.ManualYear = year;
        if (year is { } y)
        {
            file.Status = ProcessingStatus.YearFound(y);
        }
        RaiseCountsChanged();
        FilteredFiles.Refresh();
    }

    /// <summary>
    /// One source is shared by scan, add, lookup and write runs; each run creates its own and keeps
    /// its own token.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Cancels the current run and drops the reference, so a second call does nothing. Undo and
    /// ApplyResolvedProblemFilesAsync create no source, so cancelling does not reach them.
    /// </summary>
    public void CancelOperation()
    {
        _cts?.Cancel();
        _cts = null;
    }

    /// <summary>
    /// Makes WPF query all six canExecute predicates again; they read IsBusy, CanUndo,
    /// DirectoryPath, Files.Count and SelectedCount.
    /// </summary>
    private void RaiseCommandsChanged()
    {
        ScanCommand.RaiseCanExecuteChanged();
        ClearCommand.RaiseCanExecuteChanged();
        StartLookupCommand.RaiseCanExecuteChanged();
        UpdateSelectedCommand.RaiseCanExecuteChanged();
        UndoCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raising a name only tells bindings to call the getter again, which then counts Files afresh.
    /// Command state follows because Clear, lookup and update depend on Files.Count and the
    /// selection.
    /// </summary>
    private void RaiseCountsChanged()
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(YearsFoundCount));
        OnPropertyChanged(nameof(NotFoundCount));
        OnPropertyChanged(nameof(SameYearCount));
        OnPropertyChanged(nameof(DifferentYearCount));
        OnPropertyChanged(nameof(ShowComparisonCounts));
        OnPropertyChanged(nameof(GenreFoundCount));
        OnPropertyChanged(nameof(UpdatedCount));
        OnPropertyChanged(nameof(SkippedCount));
        OnPropertyChanged(nameof(ErrorsCount));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ProblemFilesCount));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(ShowProblemsButton));
        RaiseCommandsChanged();
    }
}
