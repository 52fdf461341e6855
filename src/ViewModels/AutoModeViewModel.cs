/*
 * Runs the automatic decade-labelling pass over either a music folder or a DJ library XML export,
 * and exposes its progress, counters and log to data binding. StartCommand goes through
 * StartProcessingAsync to the XML path or the folder path, depending on which source is set. Both
 * paths start one task per track, cap how many run at once with a SemaphoreSlim sized from
 * MaxConcurrent, turn each track into a ProcessingOutcomeResult and pass it to HandleResult, which
 * updates Stats, the log and ProblemFiles. Folder mode writes tags file by file inside an undo
 * session. XML mode collects updates in _xmlPendingUpdates and writes them back in one batch.
 * Problem files go out through ProblemsFound and come back through ApplyResolvedProblemFilesAsync.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using DJMusicTagger.App.Models;
using DJMusicTagger.App.Services;
using DJMusicTagger.App.Utilities;
using DJMusicTagger.App.License;

namespace DJMusicTagger.App.ViewModels;

/// <summary>
/// Holds one chosen source and the state of its latest run; SetDirectory and SetRekordboxXmlAsync
/// switch the source, and the Start, Cancel, Undo and resolve methods drive a run and its
/// follow-up.
/// </summary>
public sealed class AutoModeViewModel : ViewModelBase
{
    /// <summary>
    /// Bound log of the current run; AddLog drops the oldest entries once LogCap is exceeded, and a
    /// new run or source clears it.
    /// </summary>
    public ObservableCollection<LogEntry> Log { get; } = new();
    /// <summary>
    /// HandleResult stops adding entries at 200, so with more failures Stats.Problems can be larger
    /// than this list's count; ResetState, each new run and ApplyResolvedProblemFilesAsync replace
    /// the list instead of clearing it.
    /// </summary>
    public List<MusicFile> ProblemFiles { get; private set; } = new();
    /// <summary>
    /// Replaced by a new instance at each reset; its counters are plain fields with no change
    /// notification, so views see them only through the Count properties after RaiseStatsChanged.
    /// </summary>
    public Statistics Stats { get; private set; } = new();
    public List<RekordboxXmlService.PlaylistInfo> AvailablePlaylists { get; private set; } = new();
    /// <summary>
    /// Filled by SetPlaylistFilter and read by AllowedTrackIds, which matches these ids against
    /// AvailablePlaylists.
    /// </summary>
    public HashSet<Guid> SelectedPlaylistIds { get; } = new();

    private string? _directoryPath;
    public string? DirectoryPath
    {
        get => _directoryPath;
        // HasSource, IsXmlMode, SourceLabel and Start's can-execute all depend on both source
        // paths, so RaiseSourceChanged re-raises them whenever either path changes.
        private set { SetField(ref _directoryPath, value); RaiseSourceChanged(); }
    }

    private string? _xmlPath;
    public string? XmlPath
    {
        get => _xmlPath;
        private set { SetField(ref _xmlPath, value); RaiseSourceChanged(); }
    }

    // File name of the most recent rekordbox XML backup.
    private string _xmlBackupFilename = "";
    public string XmlBackupFilename
    {
        get => _xmlBackupFilename;
        private set => SetField(ref _xmlBackupFilename, value);
    }

    private bool _isRunning;
    public bool IsRunning
    {
        get => _isRunning;
        // StartCommand's can-execute test reads IsRunning, so the command is re-queried on every
        // change.
        private set { SetField(ref _isRunning, value); StartCommand.RaiseCanExecuteChanged(); }
    }

    private bool _isFinished;
    public bool IsFinished
    {
        get => _isFinished;
        private set => SetField(ref _isFinished, value);
    }

    private ProcessingPhase _phase = ProcessingPhase.Idle;
    public ProcessingPhase Phase
    {
        get => _phase;
        // PhaseLabel and OverallFraction are computed from Phase, so both are raised whenever
        // Phase changes.
        private set { SetField(ref _phase, value); OnPropertyChanged(nameof(PhaseLabel)); OnPropertyChanged(nameof(OverallFraction)); }
    }

    private int _progressCurrent;
    public int ProgressCurrent
    {
        get => _progressCurrent;
        // ProgressFraction and OverallFraction are computed from both progress counters, so a
        // change to either counter raises both.
        private set { SetField(ref _progressCurrent, value); OnPropertyChanged(nameof(ProgressFraction)); OnPropertyChanged(nameof(OverallFraction)); }
    }

    private int _progressTotal;
    public int ProgressTotal
    {
        get => _progressTotal;
        private set { SetField(ref _progressTotal, value); OnPropertyChanged(nameof(ProgressFraction)); OnPropertyChanged(nameof(OverallFraction)); }
    }

    private string _currentFile = "";
    public string CurrentFile
    {
        get => _currentFile;
        private set => SetField(ref _currentFile, value);
    }

    /// <summary>
    /// Forward the Stats fields; because Statistics raises nothing itself, these refresh only when
    /// RaiseStatsChanged runs.
    /// </summary>
    public int TotalCount   => Stats.Total;
    public int UpdatedCount => Stats.Updated;
    public int SkippedCount => Stats.Skipped;
    public int ProblemCount => Stats.Problems;

    /// <summary>
    /// The setter raises nothing; SetPlaylistFilter and ResetState raise the change explicitly.
    /// </summary>
    public bool IsPlaylistFilterActive { get; private set; }

    private bool _canUndo;
    /// <summary>
    /// Cleared at the start of each run and after an undo; set from WriteUndoManager.Shared.CanUndo
    /// after a folder run and after a folder-mode manual resolution.
    /// </summary>
    public bool CanUndo
    {
        get => _canUndo;
        private set => SetField(ref _canUndo, value);
    }

    /// <summary>
    /// Receives the live ProblemFiles list, not a copy.
    /// </summary>
    public event Action<IReadOnlyList<MusicFile>>? ProblemsFound;

    public RelayCommand StartCommand { get; }

    /// <summary>
    /// Maximum number of log entries kept; AddLog trims from the oldest end.
    /// </summary>
    private const int LogCap = 500;
    private readonly FileScannerService _scanner = new();
    private readonly YearLookupService _lookup = new();
    private readonly TagUpdateService _updater = new();
    private readonly RekordboxXmlService _rekordbox = new();
    /// <summary>
    /// Cleared at the start of each XML run and filled by HandleResult for each XmlDone outcome.
    /// Written back in one call once the run ends; ApplyResolvedProblemFilesAsync appends entries
    /// that it has already written.
    /// </summary>
    private readonly List<RekordboxXmlService.UpdateEntry> _xmlPendingUpdates = new();
    /// <summary>
    /// A new source is created for each run; CancelProcessing cancels whichever one was created
    /// last.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cached by SetRekordboxXmlAsync so playlists can be shown before Start, then reused by the
    /// XML run; ResetState sets it to null.
    /// </summary>
    private RekordboxXmlService.LoadResult? _rekordboxLoadResult;

    public AutoModeViewModel()
    {
        // Start is enabled only while no run is active and a folder or XML source is set.
        StartCommand = new RelayCommand(async () => await StartProcessingAsync(),
            () => !IsRunning && (DirectoryPath is not null || XmlPath is not null));
        // The Saved handler raises IncludeSubfolders directly when there is no dispatcher or when
        // it already runs on the UI thread; otherwise it posts the notification to the dispatcher.
        AppSettings.Saved += () =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) { OnPropertyChanged(nameof(IncludeSubfolders)); return; }
            _ = dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(IncludeSubfolders)));
        };
    }

    /// <summary>
    /// Backed by App.Settings rather than a field. An unchanged value returns early, so the
    /// settings are saved only on a real change.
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

    public bool IsXmlMode => XmlPath is not null;
    public bool HasSource => DirectoryPath is not null || XmlPath is not null;

    /// <summary>
    /// The trailing separator is trimmed because Path.GetFileName returns an empty string for a
    /// path ending in one; for example, "D:\Music\House\" becomes "D:\Music\House" and gives
    /// "House".
    /// </summary>
    public string? SourceLabel => DirectoryPath is not null
        ? Path.GetFileName(DirectoryPath.TrimEnd(Path.DirectorySeparatorChar))
        : XmlPath is not null ? Path.GetFileName(XmlPath) : null;

    /// <summary>
    /// Stays 0 until the XML has been loaded, either by SetRekordboxXmlAsync or by a run.
    /// </summary>
    public int XmlTotalTrackCount => _rekordboxLoadResult?.MusicFiles.Count ?? 0;

    /// <summary>
    /// Shows the number of selected playlists while the filter is active, otherwise the total track
    /// count of the loaded XML.
    /// </summary>
    public string PlaylistButtonLabel => IsPlaylistFilterActive
        ? Translations.L($"{SelectedPlaylistIds.Count} Playlist(s)", $"{SelectedPlaylistIds.Count} playlist(s)")
        : Translations.L($"Alle Tracks ({XmlTotalTrackCount})", $"All tracks ({XmlTotalTrackCount})");

    /// <summary>
    /// There are three cases: nothing loaded gives 0, no active filter gives every track, and an
    /// active filter with no playlists selected gives 0. Otherwise a track counts only if its FilePath
    /// has an id in TrackIdByPath and that id belongs to a selected playlist. Example: 1200 tracks
    /// where 80 ids appear in the selected playlists gives 80, or fewer if some of those tracks
    /// have no TrackIdByPath entry.
    /// </summary>
    public int PlaylistFilteredTrackCount
    {
        get
        {
            var result = _rekordboxLoadResult;
            if (result is null) return 0;
            if (!IsPlaylistFilterActive) return result.MusicFiles.Count;
            if (SelectedPlaylistIds.Count == 0) return 0;
            var allowed = AllowedTrackIds(result);
            return result.MusicFiles.Count(f => result.TrackIdByPath.TryGetValue(f.FilePath, out var id) && allowed.Contains(id));
        }
    }

    /// <summary>
    /// Guards against division by zero before a run sets ProgressTotal; for example, 30 of 120
    /// gives 0.25.
    /// </summary>
    public double ProgressFraction => ProgressTotal > 0 ? (double)ProgressCurrent / ProgressTotal : 0;

    // Overall 0...1 across the whole run, phase-weighted so the bar doesn't jump backwards between
    // scanning, processing and finishing.
    public double OverallFraction => Phase switch
    {
        ProcessingPhase.Idle => 0,
        ProcessingPhase.Scanning => 0.02,
        ProcessingPhase.Processing => 0.05 + ProgressFraction * 0.95,
        ProcessingPhase.Done => 1.0,
        _ => 0,
    };

    /// <summary>
    /// Idle, and any other value, gives an empty label.
    /// </summary>
    public string PhaseLabel => Phase switch
    {
        ProcessingPhase.Scanning   => Translations.L("Scanne Verzeichnis …", "Scanning directory …"),
        ProcessingPhase.Processing => Translations.L("Lese & verarbeite …", "Reading & processing …"),
        ProcessingPhase.Done       => Translations.L("Fertig", "Done"),
        _                          => "",
    };

    /// <summary>
    /// Based on the ProblemFiles list, not on Stats.Problems, so it is false when every problem was
    /// a read failure, because those never enter the list.
    /// </summary>
    public bool HasProblems => ProblemFiles.Count > 0;

    /// <summary>
    /// Switching to a folder drops the XML path and all run state, including any cached XML load
    /// and playlist filter.
    /// </summary>
    public void SetDirectory(string path)
    {
        DirectoryPath = path;
        XmlPath = null;
        ResetState();
    }

    /// <summary>
    /// Sets the XML as the source at once, so the UI switches mode, then loads the file in the
    /// background to fill the playlist picker before Start.
    /// </summary>
    public async Task SetRekordboxXmlAsync(string path)
    {
        XmlPath = path;
        DirectoryPath = null;
        ResetState();

        try
        {
            // Task.Run keeps parsing the XML off the UI thread; the await resumes on the caller's
            // context.
            var result = await Task.Run(() => _rekordbox.Load(path));
            // Stale result: the user changed source, or a run has already loaded and updated its
            // own copy, which must stay the cached one.
            if (XmlPath != path || _rekordboxLoadResult is not null) return;
            _rekordboxLoadResult = result;
            AvailablePlaylists = result.Playlists;
            OnPropertyChanged(nameof(AvailablePlaylists));
            OnPropertyChanged(nameof(PlaylistButtonLabel));
            OnPropertyChanged(nameof(XmlTotalTrackCount));
        }
        catch { /* errors will surface when the user clicks Start */ }
    }

    /// <summary>
    /// The set itself is get-only, so its contents are replaced in place, and every dependent label
    /// and count is re-raised.
    /// </summary>
    public void SetPlaylistFilter(bool active, IEnumerable<Guid> selectedIds)
    {
        IsPlaylistFilterActive = active;
        SelectedPlaylistIds.Clear();
        foreach (var id in selectedIds) SelectedPlaylistIds.Add(id);
        OnPropertyChanged(nameof(IsPlaylistFilterActive));
        OnPropertyChanged(nameof(SelectedPlaylistIds));
        OnPropertyChanged(nameof(PlaylistButtonLabel));
        OnPropertyChanged(nameof(PlaylistFilteredTrackCount));
    }

    /// <summary>
    /// Clears everything that belongs to the previous source: log, counters, progress, backup name,
    /// cached XML load and the playlist selection.
    /// </summary>
    private void ResetState()
    {
        IsFinished = false;
        Log.Clear();
        // Assigning a new list leaves any list already handed out through ProblemsFound unchanged.
        ProblemFiles = new List<MusicFile>();
        Stats = new Statistics();
        RaiseStatsChanged();
        ProgressCurrent = 0;
        ProgressTotal = 0;
        CurrentFile = "";
        XmlBackupFilename = "";
        // Reset playlist selection for a fresh source, otherwise IDs from a previous XML could match
        // unrelated playlists in the next one and silently filter the wrong tracks.
        AvailablePlaylists = new List<RekordboxXmlService.PlaylistInfo>();
        SelectedPlaylistIds.Clear();
        IsPlaylistFilterActive = false;
        _rekordboxLoadResult = null;
        OnPropertyChanged(nameof(AvailablePlaylists));
        OnPropertyChanged(nameof(IsPlaylistFilterActive));
        OnPropertyChanged(nameof(PlaylistButtonLabel));
        // The XML load result is now null, so Start's can-execute is re-queried along with the
        // cleared state.
        StartCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The source setters clear the other path, so at most one branch applies; if both were set,
    /// the XML path would win.
    /// </summary>
    private async Task StartProcessingAsync()
    {
        if (IsRunning) return;
        if (XmlPath is not null) await StartXmlProcessingAsync();
        else if (DirectoryPath is not null) await StartFolderProcessingAsync();
    }

    /// <summary>
    /// Cancels the token of the current run. Tracks still waiting for a slot return without
    /// processing, and a track already mid-lookup finishes but its result is dropped. IsRunning is
    /// left to the run's own cleanup, so Start stays disabled until the cancelled run has drained.
    /// </summary>
    public void CancelProcessing()
    {
        _cts?.Cancel();
        AddLog(Translations.L("Verarbeitung abgebrochen.", "Processing cancelled."));
    }

    /// <summary>
    /// Resets run state by hand instead of calling ResetState, because ResetState would discard the
    /// cached load result and the playlist filter this run depends on.
    /// </summary>
    private async Task StartXmlProcessingAsync()
    {
        string? xmlPath = XmlPath;
        if (xmlPath is null || IsRunning) return;
        IsRunning = true;
        IsFinished = false;
        CanUndo = false;
        Phase = ProcessingPhase.Idle;
        Log.Clear();
        ProblemFiles = new List<MusicFile>();
        Stats = new Statistics();
        RaiseStatsChanged();
        ProgressCurrent = 0;
        ProgressTotal = 0;
        CurrentFile = "";
        XmlBackupFilename = "";
        // Stops a previous run's updates from being written again in this run's batch.
        _xmlPendingUpdates.Clear();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        AddLog(Translations.L("Lade Rekordbox XML: " + Path.GetFileName(xmlPath),
                              "Loading rekordbox XML: " + Path.GetFileName(xmlPath)));

        try
        {
            Phase = ProcessingPhase.Scanning;

            // Reuses the background load when it finished. If it failed or is still pending, the
            // XML is loaded again here (a pending load's result is then dropped), and a load
            // exception goes to the catch at the end of this method.
            var loadResult = _rekordboxLoadResult ?? _rekordbox.Load(xmlPath);
            _rekordboxLoadResult = loadResult;
            // Refreshed so AllowedTrackIds matches the selected ids against the playlists of this
            // exact load.
            AvailablePlaylists = loadResult.Playlists;

            // Apply playlist filter if active
            List<MusicFile> tracksToProcess;
            // With the filter active, only tracks whose FilePath maps to an id in a selected playlist
            // are processed.
            if (IsPlaylistFilterActive)
            {
                // An active filter with nothing selected ends the run without processing anything,
                // instead of falling back to all tracks.
                if (SelectedPlaylistIds.Count == 0)
                {
                    AddLog(Translations.L("Keine Playlist ausgewählt.", "No playlist selected."), LogKind.Error);
                    Phase = ProcessingPhase.Done;
                    IsRunning = false;
                    IsFinished = true;
                    return;
                }
                var allowed = AllowedTrackIds(loadResult);
                // Tracks whose FilePath has no entry in TrackIdByPath are left out even if a selected
                // playlist exists.
                tracksToProcess = loadResult.MusicFiles
                    .Where(f => loadResult.TrackIdByPath.TryGetValue(f.FilePath, out var id) && allowed.Contains(id))
                    .ToList();
                AddLog(Translations.L(
                    $"Playlist-Filter: {tracksToProcess.Count} von {loadResult.MusicFiles.Count} Tracks",
                    $"Playlist filter: {tracksToProcess.Count} of {loadResult.MusicFiles.Count} tracks"));
            }
            else
            {
                tracksToProcess = loadResult.MusicFiles;
            }

            int total = tracksToProcess.Count;
            // An empty track list ends the run here; Stats.Total stays 0 and no debug session is
            // started.
            if (total == 0)
            {
                AddLog(Translations.L("Keine Tracks in der XML gefunden.", "No tracks found in XML."), LogKind.Error);
                Phase = ProcessingPhase.Done;
                IsRunning = false;
                IsFinished = true;
                return;
            }

            var settings = App.Settings;
            // A MaxConcurrent value of 0 or less would give a semaphore no one could enter, so it
            // is raised to 1.
            int maxConcurrent = Math.Max(1, settings.MaxConcurrent);
            AddLog(Translations.L(
                $"Gefunden: {total} Tracks. Starte Verarbeitung ({maxConcurrent} gleichzeitig)…",
                $"Found: {total} tracks. Starting processing ({maxConcurrent} concurrent)…"));

            Stats.Total = total;
            RaiseStatsChanged();
            DebugLogger.Shared.StartSession(Path.GetFileName(xmlPath), total, settings);
            Phase = ProcessingPhase.Processing;
            ProgressTotal = total;

            int completed = 0;
            // Every per-track task is created at once by Select, but only maxConcurrent of them
            // get past WaitAsync; for example, 1000 tracks with a limit of 4 gives 1000 tasks and
            // 4 lookups in flight.
            using var semaphore = new SemaphoreSlim(maxConcurrent);

            await Task.WhenAll(tracksToProcess.Select(async (file, index) =>
            {
                // Cancellation while waiting returns before the inner try, so its finally never
                // releases a slot that was not acquired.
                try { await semaphore.WaitAsync(token); }
                catch (OperationCanceledException) { return; }
                try
                {
                    // Checked again after getting a slot, because cancellation may have happened
                    // while waiting.
                    if (token.IsCancellationRequested) return;
                    var outcome = await ProcessXmlFileAsync(file, index, total, settings);
                    // A result that arrives after cancellation is dropped, so it is neither
                    // counted nor queued for writing.
                    if (token.IsCancellationRequested) return;
                    // The counter is shared by all concurrent tasks, hence the Interlocked
                    // increment; ProgressCurrent reads the shared variable after it.
                    Interlocked.Increment(ref completed);
                    ProgressCurrent = completed;
                    CurrentFile = Path.GetFileName(outcome.Path);
                    HandleResult(outcome);
                }
                finally { semaphore.Release(); }
            }));

            // Forces the bar to full after the tasks finish, including after a cancelled run.
            ProgressCurrent = total;
            CurrentFile = "";

            // Write all updates back to the XML in one batch
            if (_xmlPendingUpdates.Count > 0 && !token.IsCancellationRequested)
            {
                AddLog(Translations.L("Schreibe XML zurück…", "Writing XML back…"));
                // Writes all collected entries against the loaded document and returns the backup
                // path. This is skipped after cancellation, so a cancelled run writes nothing
                // back.
                var backupPath = _rekordbox.Write(loadResult, _xmlPendingUpdates);
                XmlBackupFilename = Path.GetFileName(backupPath);
                LogXmlBackupResult(backupPath, xmlPath);
            }

            Phase = ProcessingPhase.Done;
            AddLog(token.IsCancellationRequested
                ? Translations.L("Verarbeitung abgebrochen.", "Processing cancelled.")
                : Translations.L(
                    $"Fertig: {Stats.Updated} aktualisiert, {Stats.Skipped} übersprungen, {Stats.Problems} Probleme",
                    $"Done: {Stats.Updated} updated, {Stats.Skipped} skipped, {Stats.Problems} problems"));
            // Reached only when the run got through loading and processing without an exception.
            DebugLogger.Shared.EndSession(Stats.Updated, Stats.Skipped, Stats.Problems);
        }
        catch (Exception ex)
        {
            // Load, filter and write errors all end here; Phase is not moved to Done on this path.
            AddLog(Translations.L("Fehler beim Laden der XML: " + ex.Message,
                                  "Error loading XML: " + ex.Message), LogKind.Error);
        }

        // Reached after both success and failure; the early-exit cases above set these flags
        // themselves before returning.
        IsRunning = false;
        IsFinished = true;
    }

    /// <summary>
    /// Follows the same structure as the XML run, but scans the folder first, opens an undo session
    /// and writes each file's tags inside ProcessFileAsync instead of batching.
    /// </summary>
    private async Task StartFolderProcessingAsync()
    {
        string? dir = DirectoryPath;
        if (dir is null || IsRunning) return;
        IsRunning = true;
        IsFinished = false;
        CanUndo = false;
        Phase = ProcessingPhase.Idle;
        Log.Clear();
        ProblemFiles = new List<MusicFile>();
        Stats = new Statistics();
        RaiseStatsChanged();
        ProgressCurrent = 0;
        ProgressTotal = 0;
        CurrentFile = "";
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        AddLog(Translations.L("Starte Verarbeitung: " + Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)),
                              "Starting processing: " + Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar))));

        try
        {
            Phase = ProcessingPhase.Scanning;
            AddLog(Translations.L("Scanne Verzeichnis…", "Scanning directory…"));

            bool recursive = App.Settings.IncludeSubfolders;
            FileScannerService.LogScan(dir, recursive);
            // The token goes to both the scanner and Task.Run. A token that is already cancelled
            // makes the await throw TaskCanceledException, which the OperationCanceledException
            // handler below catches.
            var files = await Task.Run(() => _scanner.EnumerateAudioFiles(dir, recursive, token), token);
            int total = files.Count;

            if (total == 0)
            {
                AddLog(Translations.L("Keine Audiodateien gefunden.", "No audio files found."), LogKind.Error);
                Phase = ProcessingPhase.Done;
                IsRunning = false;
                IsFinished = true;
                return;
            }

            var settings = App.Settings;
            int maxConcurrent = Math.Max(1, settings.MaxConcurrent);
            AddLog(Translations.L(
                $"Gefunden: {total} Audiodateien. Starte Verarbeitung ({maxConcurrent} gleichzeitig)…",
                $"Found: {total} audio files. Starting processing ({maxConcurrent} concurrent)…"));
            Stats.Total = total;
            RaiseStatsChanged();
            DebugLogger.Shared.StartSession(dir, total, settings);
            Phase = ProcessingPhase.Processing;
            ProgressTotal = total;
            // Opened before the first tag write, so the writes of this run can later be read back
            // through WriteUndoManager.Shared.CanUndo.
            WriteUndoManager.Shared.BeginSession();

            int completed = 0;
            using var semaphore = new SemaphoreSlim(maxConcurrent);

            await Task.WhenAll(files.Select(async (path, index) =>
            {
                // As in the XML run, a cancelled wait returns before the try block whose finally
                // releases the slot.
                try { await semaphore.WaitAsync(token); }
                catch (OperationCanceledException) { return; }
                try
                {
                    if (token.IsCancellationRequested) return;
                    var outcome = await ProcessFileAsync(path, index, total, settings);
                    // A file finished after cancellation may already have been written to disk,
                    // but it is neither counted nor logged.
                    if (token.IsCancellationRequested) return;
                    Interlocked.Increment(ref completed);
                    ProgressCurrent = completed;
                    CurrentFile = Path.GetFileName(outcome.Path);
                    HandleResult(outcome);
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            ProgressCurrent = total;
            CurrentFile = "";
            Phase = ProcessingPhase.Done;
            // Read from the undo manager after all writes, so it reflects whether this session
            // recorded anything undoable.
            CanUndo = WriteUndoManager.Shared.CanUndo;
            AddLog(token.IsCancellationRequested
                ? Translations.L("Verarbeitung abgebrochen.", "Processing cancelled.")
                : Translations.L(
                    $"Fertig: {Stats.Updated} aktualisiert, {Stats.Skipped} übersprungen, {Stats.Problems} Probleme",
                    $"Done: {Stats.Updated} updated, {Stats.Skipped} skipped, {Stats.Problems} problems"));
            DebugLogger.Shared.EndSession(Stats.Updated, Stats.Skipped, Stats.Problems);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the scan lands here and ends the phase as Done without a summary
            // line.
            Phase = ProcessingPhase.Done;
            AddLog(Translations.L("Verarbeitung abgebrochen.", "Processing cancelled."));
        }
        catch (Exception ex)
        {
            AddLog(Translations.L("Fehler: " + ex.Message, "Error: " + ex.Message), LogKind.Error);
        }

        IsRunning = false;
        IsFinished = true;
    }

    /// <summary>
    /// Writes nothing to disk. It finds the year, computes the genre string and returns an XmlDone
    /// outcome, and HandleResult queues that outcome for the batch write.
    /// </summary>
    private async Task<ProcessingOutcomeResult> ProcessXmlFileAsync(MusicFile file, int index, int total, AppSettings settings)
    {
        // Builds the zero-padded position tag for debug lines; for example, index 6 of 250 gives
        // "0007/0250".
        var idxStr = $"{index + 1:D4}/{total:D4}";

        if (file.HasCompleteDecadeInGenre)
        {
            // "?" stands in when ExtractDecade finds no decade in the genre.
            var label = DecadeCalculator.ExtractDecade(file.Genre, settings.DecadeRules) ?? "?";
            return new ProcessingOutcomeResult { Path = file.FilePath, File = file, Outcome = Outcome.Skipped(label) };
        }

        DebugLogger.Shared.Log($"[{idxStr}] XML LOOKUP: \"{file.Title}\" – \"{file.Artist}\"", DebugLogger.Level.Api);
        var lookup = await _lookup.LookupYearAsync(file, settings);
        // The fourth element of the lookup tuple, the source, is not used in XML mode.
        var (year, originalYear, discoveredGenre, _) = lookup;

        if (year is null)
        {
            // The lookup's suggestions stay on the file so manual resolution can offer them later.
            file.YearSuggestions = lookup.Suggestions;
            file.Status = ProcessingStatus.YearNotFound;
            return new ProcessingOutcomeResult { Path = file.FilePath, File = file, Outcome = Outcome.YearNotFound() };
        }

        int foundYear = year.Value;
        file.DiscoveredYear = foundYear;
        file.OriginalYearForDecade = originalYear;
        if (discoveredGenre is not null) file.DiscoveredGenre = discoveredGenre;
        file.Status = ProcessingStatus.YearFound(foundYear);

        // The computed genre may be null and is passed through unchanged into the XmlDone outcome.
        var newGenre = _updater.ComputeGenreString(file, settings);
        DebugLogger.Shared.Log($"[{idxStr}] XML DONE: year={foundYear} genre={newGenre ?? "–"} | {file.FileName}", DebugLogger.Level.Api);
        // Called only once a year was found.
        LicenseManager.Shared.RecordFileProcessed();
        return new ProcessingOutcomeResult { Path = file.FilePath, File = file, Outcome = Outcome.XmlDone(foundYear, newGenre) };
    }

    private async Task<ProcessingOutcomeResult> ProcessFileAsync(string path, int index, int total, AppSettings settings)
    {
        var idxStr = $"{index + 1:D4}/{total:D4}";
        DebugLogger.Shared.Log($"[{idxStr}] LOAD: {Path.GetFileName(path)}", DebugLogger.Level.File);

        // A null result means the file could not be read; the outcome then carries no MusicFile,
        // so it never enters ProblemFiles.
        var file = await _scanner.TryReadFileAsync(path);
        if (file is null)
        {
            DebugLogger.Shared.Log($"[{idxStr}] LOAD FAILED: {Path.GetFileName(path)}", DebugLogger.Level.Error);
            return new ProcessingOutcomeResult { Path = path, File = null, Outcome = Outcome.LoadFailed() };
        }

        DebugLogger.Shared.Log(
            $"[{idxStr}] LOADED: format={file.Format} title=\"{file.Title}\" artist=\"{file.Artist}\" year={file.Year?.ToString() ?? "nil"} genre=\"{file.Genre}\"",
            DebugLogger.Level.File);

        if (file.HasCompleteDecadeInGenre)
        {
            var label = DecadeCalculator.ExtractDecade(file.Genre, settings.DecadeRules) ?? "?";
            DebugLogger.Shared.Log($"[{idxStr}] SKIP: Jahrzehnt \"{label}\" bereits vorhanden", DebugLogger.Level.File);
            return new ProcessingOutcomeResult { Path = path, File = file, Outcome = Outcome.Skipped(label) };
        }

        DebugLogger.Shared.Log($"[{idxStr}] LOOKUP START: \"{file.Title}\" – \"{file.Artist}\"", DebugLogger.Level.Api);

        // The lookup reads the title and artist, and the result's source is used only in the debug
        // log.
        var lookup = await _lookup.LookupYearAsync(file, settings);
        var (year, originalYear, discoveredGenre, source) = lookup;
        DebugLogger.Shared.Log($"[{idxStr}] LOOKUP END: year={year?.ToString() ?? "nil"} genre={discoveredGenre ?? "nil"} source={source ?? "nil"}", DebugLogger.Level.Api);

        if (year is null)
        {
            file.YearSuggestions = lookup.Suggestions;
            file.Status = ProcessingStatus.YearNotFound;
            return new ProcessingOutcomeResult { Path = path, File = file, Outcome = Outcome.YearNotFound() };
        }

        int foundYear = year.Value;
        file.DiscoveredYear = foundYear;
        file.OriginalYearForDecade = originalYear;
        if (discoveredGenre is not null) file.DiscoveredGenre = discoveredGenre;
        file.Status = ProcessingStatus.YearFound(foundYear);

        // A success with a written genre counts as updated, a success without one counts as
        // already up to date, and a failure counts as a write error.
        var updateResult = await _updater.UpdateGenreAsync(file, settings);
        if (updateResult.Success && updateResult.WrittenGenre is not null)
        {
            DebugLogger.Shared.Log($"[{idxStr}] DONE: updated → \"{updateResult.WrittenGenre}\"", DebugLogger.Level.File);
            return new ProcessingOutcomeResult { Path = path, File = file, Outcome = Outcome.Updated(updateResult.WrittenGenre) };
        }
        if (updateResult.Success)
        {
            DebugLogger.Shared.Log($"[{idxStr}] DONE: skipped (bereits aktuell)", DebugLogger.Level.File);
            return new ProcessingOutcomeResult { Path = path, File = file, Outcome = Outcome.AlreadyUpToDate() };
        }

        string writeErr = updateResult.ErrorMessage ?? Translations.L("Unbekannter Fehler", "Unknown error");
        DebugLogger.Shared.Log($"[{idxStr}] DONE: WRITE ERROR — {writeErr}", DebugLogger.Level.Error);
        // The error status is kept on the file, which HandleResult adds to ProblemFiles.
        file.Status = ProcessingStatus.Error(writeErr);
        return new ProcessingOutcomeResult { Path = path, File = file, Outcome = Outcome.WriteFailed(writeErr) };
    }

    /// <summary>
    /// Maps each outcome to one counter, one log line and sometimes a ProblemFiles entry.
    /// LoadFailed, YearNotFound and WriteFailed add to Problems; Skipped and AlreadyUpToDate add to
    /// Skipped; Updated and XmlDone add to Updated. One call per completed file keeps the three
    /// counters summing to the completed count.
    /// </summary>
    private void HandleResult(ProcessingOutcomeResult result)
    {
        var name = Path.GetFileName(result.Path);
        switch (result.Outcome.Kind)
        {
            case OutcomeKind.LoadFailed:
                Stats.Problems++;
                AddLog(Translations.L("Lesefehler: " + name,
                                      "Read error: " + name), LogKind.Error);
                break;
            case OutcomeKind.Skipped:
                Stats.Skipped++;
                AddLog(Translations.L(
                    $"Übersprungen: {name} – Jahrzehnt-Label \"{result.Outcome.Label}\" bereits vorhanden",
                    $"Skipped: {name} – decade label \"{result.Outcome.Label}\" already present"), LogKind.Skipped);
                break;
            case OutcomeKind.Updated:
                Stats.Updated++;
                // Label holds the full written genre, so the decade is extracted for the log,
                // falling back to the whole genre when none is found.
                var label = DecadeCalculator.ExtractDecade(result.Outcome.Label ?? "", App.Settings.DecadeRules) ?? result.Outcome.Label ?? "";
                AddLog(Translations.L("Aktualisiert: " + name + " → " + label,
                                      "Updated: " + name + " → " + label), LogKind.Success);
                break;
            case OutcomeKind.AlreadyUpToDate:
                Stats.Skipped++;
                AddLog(Translations.L("Übersprungen: " + name + " – bereits aktuell",
                                      "Skipped: " + name + " – already up to date"), LogKind.Skipped);
                break;
            case OutcomeKind.YearNotFound:
                Stats.Problems++;
                AddLog(Translations.L("Jahr nicht gefunden: " + name,
                                      "Year not found: " + name), LogKind.Error);
                // Only YearNotFound and WriteFailed outcomes carry a file into ProblemFiles, and
                // only while the list holds fewer than 200 entries.
                if (result.File is not null && ProblemFiles.Count < 200) ProblemFiles.Add(result.File);
                break;
            case OutcomeKind.WriteFailed:
                Stats.Problems++;
                AddLog(Translations.L("Fehler: " + name + " – " + result.Outcome.Label,
                                      "Error: " + name + " – " + result.Outcome.Label), LogKind.Error);
                if (result.File is not null && ProblemFiles.Count < 200) ProblemFiles.Add(result.File);
                break;
            case OutcomeKind.XmlDone:
                Stats.Updated++;
                // Year is non-null here because Outcome.XmlDone, the only factory that sets
                // XmlDone, always sets it.
                var decade = DecadeCalculator.Decade(result.Outcome.Year!.Value, App.Settings.DecadeRules);
                AddLog(Translations.L("XML: " + name + " → " + decade, "XML: " + name + " → " + decade), LogKind.Success);
                // Keyed by the result path, which ProcessXmlFileAsync sets to the track's FilePath.
                _xmlPendingUpdates.Add(new RekordboxXmlService.UpdateEntry(result.Path, result.Outcome.Year!.Value, result.Outcome.Genre));
                break;
        }
        RaiseStatsChanged();
    }

    /// <summary>
    /// Pairs the processed path with its outcome; File is null only for LoadFailed.
    /// </summary>
    private sealed class ProcessingOutcomeResult
    {
        public required string Path { get; init; }
        public MusicFile? File { get; init; }
        public required Outcome Outcome { get; init; }
    }

    private enum OutcomeKind { LoadFailed, Skipped, Updated, AlreadyUpToDate, YearNotFound, WriteFailed, XmlDone }

    /// <summary>
    /// Factories are the only way outcomes are built here, so each kind fills just the fields
    /// HandleResult reads for it.
    /// </summary>
    private sealed class Outcome
    {
        public required OutcomeKind Kind { get; init; }
        public string? Label { get; init; } // skip reason / genre / error message
        public int? Year { get; init; }
        public string? Genre { get; init; }

        public static Outcome LoadFailed() => new() { Kind = OutcomeKind.LoadFailed };
        public static Outcome Skipped(string label) => new() { Kind = OutcomeKind.Skipped, Label = label };
        public static Outcome Updated(string genre) => new() { Kind = OutcomeKind.Updated, Label = genre };
        public static Outcome AlreadyUpToDate() => new() { Kind = OutcomeKind.AlreadyUpToDate };
        public static Outcome YearNotFound() => new() { Kind = OutcomeKind.YearNotFound };
        public static Outcome WriteFailed(string message) => new() { Kind = OutcomeKind.WriteFailed, Label = message };
        public static Outcome XmlDone(int year, string? genre) => new() { Kind = OutcomeKind.XmlDone, Year = year, Genre = genre };
    }

    /// <summary>
    /// Runs only when the last folder run or resolution left something undoable and nothing else is
    /// running.
    /// </summary>
    public async Task UndoLastWriteAsync()
    {
        if (!CanUndo || IsRunning) return;
        // Marking the view model as running disables Start for the duration of the undo.
        IsRunning = true;

        var result = await _updater.UndoLastSessionAsync();
        // Cleared after a single undo whatever the result, so the same session cannot be undone
        // twice.
        CanUndo = false;
        IsRunning = false;

        LogKind kind = result.Failed > 0 ? LogKind.Error : LogKind.Info;
        AddLog(Translations.L($"Rückgängig: {result.Restored} Dateien wiederhergestellt{(result.Failed > 0 ? $", {result.Failed} Fehler" : "")}.", $"Undo: {result.Restored} files restored{(result.Failed > 0 ? $", {result.Failed} errors" : "")}."), kind);
    }

    public void ResolveProblemFiles()
    {
        if (!HasProblems) return;
        // Hands the current list to subscribers; nothing happens while the list is empty.
        ProblemsFound?.Invoke(ProblemFiles);
    }

    /// <summary>
    /// Applies years that the user entered for problem files. In XML mode they are written in one
    /// call; otherwise each file's tag is written. Successes move from Problems to Updated, and
    /// failures stay in the problem list.
    /// </summary>
    public async Task ApplyResolvedProblemFilesAsync(IReadOnlyList<(MusicFile File, int Year)> resolved)
    {
        if (IsRunning || resolved.Count == 0) return;

        var settings = App.Settings;
        // Problem files not in the resolved set, matched by Id, stay listed whatever the write
        // results.
        var remaining = ProblemFiles.Where(f => resolved.All(r => r.File.Id != f.Id)).ToList();

        if (IsXmlMode && _rekordboxLoadResult is not null)
        {
            // XML mode: build all entries first, then write them back to the XML in a single call.
            var entries = new List<RekordboxXmlService.UpdateEntry>();
            foreach (var (file, year) in resolved)
            {
                // ManualYear is set before the genre string is computed from the file.
                file.ManualYear = year;
                var genre = _updater.ComputeGenreString(file, settings);
                entries.Add(new RekordboxXmlService.UpdateEntry(file.FilePath, year, genre));
            }
            try
            {
                // Writes only the new entries against the cached load result and returns a new
                // backup path.
                var backupPath = _rekordbox.Write(_rekordboxLoadResult, entries);
                // Appended only after a successful write.
                _xmlPendingUpdates.AddRange(entries);
                XmlBackupFilename = Path.GetFileName(backupPath);
                foreach (var (file, year) in resolved)
                {
                    Stats.Updated++;
                    // Floored at zero so repeated resolutions cannot drive the counter negative.
                    if (Stats.Problems > 0) Stats.Problems--;
                    var decade = DecadeCalculator.Decade(year, App.Settings.DecadeRules);
                    AddLog(Translations.L("Manuell aufgelöst: " + file.FileName + " → " + decade,
                                          "Manually resolved: " + file.FileName + " → " + decade), LogKind.Success);
                }
                LogXmlBackupResult(backupPath, XmlPath ?? "", updatedPrefix: true);
            }
            catch (Exception ex)
            {
                // A failed write puts every resolved file back into the problem list, and the
                // counters stay as they were.
                remaining.AddRange(resolved.Select(r => r.File));
                AddLog(Translations.L("Fehler beim Schreiben der XML: " + ex.Message,
                                      "Error writing XML: " + ex.Message), LogKind.Error);
            }
        }
        else
        {
            // Folder mode: write tags to each file
            foreach (var (file, year) in resolved)
            {
                file.ManualYear = year;
                var updateResult = await _updater.UpdateGenreAsync(file, settings);
                if (updateResult.Success)
                {
                    // Brings the in-memory file in line with what was written.
                    if (updateResult.WrittenGenre is not null) file.Genre = updateResult.WrittenGenre;
                    file.Year = year;
                    file.Status = ProcessingStatus.Updated;
                    Stats.Updated++;
                    if (Stats.Problems > 0) Stats.Problems--;
                    var label = DecadeCalculator.ExtractDecade(updateResult.WrittenGenre ?? "", App.Settings.DecadeRules) ?? "";
                    AddLog(Translations.L("Manuell aufgelöst: " + file.FileName + " → " + label,
                                          "Manually resolved: " + file.FileName + " → " + label), LogKind.Success);
                }
                else
                {
                    file.Status = ProcessingStatus.Error(updateResult.ErrorMessage ?? Translations.L("Unbekannter Fehler", "Unknown error"));
                    remaining.Add(file);
                    AddLog(Translations.L("Fehler: " + file.FileName + " – " + updateResult.ErrorMessage,
                                          "Error: " + file.FileName + " – " + updateResult.ErrorMessage), LogKind.Error);
                }
            }
            // Refreshed from the undo manager after the writes of this resolution.
            CanUndo = WriteUndoManager.Shared.CanUndo;
        }

        // The problem list holds untouched files plus any whose resolution failed.
        ProblemFiles = remaining;
        RaiseStatsChanged();
    }

    /// <summary>
    /// Builds the union of TrackIds from every selected playlist in AvailablePlaylists; ids shared
    /// by several playlists collapse into one set entry.
    /// </summary>
    private HashSet<string> AllowedTrackIds(RekordboxXmlService.LoadResult result) =>
        AvailablePlaylists
            .Where(p => SelectedPlaylistIds.Contains(p.Id))
            .SelectMany(p => p.TrackIds)
            .ToHashSet();

    /// <summary>
    /// Adding the 501st entry removes the oldest one, so the log never holds more than LogCap
    /// entries.
    /// </summary>
    private void AddLog(string message, LogKind kind = LogKind.Info)
    {
        Log.Add(new LogEntry { Message = message, Kind = kind });
        while (Log.Count > LogCap) Log.RemoveAt(0);
    }

    /// <summary>
    /// Logs a hint only when the backup directory differs from the original XML's directory; paths
    /// are compared case-insensitively.
    /// </summary>
    private void LogBackupLocationHint(string backupPath, string originalPath)
    {
        var backupDir = Path.GetDirectoryName(backupPath);
        var originalDir = Path.GetDirectoryName(originalPath);
        if (backupDir is null || originalDir is null) return;
        if (string.Equals(backupDir, originalDir, StringComparison.OrdinalIgnoreCase)) return;
        AddLog(Translations.L(
            "Hinweis: Die Sicherung konnte nicht neben der Original-XML abgelegt werden (kein Schreibzugriff) " +
            "und liegt stattdessen unter " + backupDir +
            ". Um das zu vermeiden, DJ Music Tagger in den Windows-Datenschutzeinstellungen Zugriff auf den Ordner der Original-XML geben.",
            "Note: The backup could not be placed next to the original XML (no write access) and was saved to " + backupDir +
            " instead. To avoid this, grant DJ Music Tagger access to the original XML's folder in Windows privacy settings."),
            LogKind.Info);
    }

    /// <summary>
    /// Logs the saved or updated message with the current backup name, then adds the location hint
    /// if the backup landed elsewhere.
    /// </summary>
    private void LogXmlBackupResult(string backupPath, string originalPath, bool updatedPrefix = false)
    {
        var prefix = updatedPrefix
            ? Translations.L("XML aktualisiert. Sicherung:", "XML updated. Backup:")
            : Translations.L("XML gespeichert. Sicherung:", "XML saved. Backup:");
        AddLog(prefix + " " + XmlBackupFilename, LogKind.Success);
        LogBackupLocationHint(backupPath, originalPath);
    }

    /// <summary>
    /// Raises every property derived from DirectoryPath or XmlPath and re-queries Start's
    /// can-execute.
    /// </summary>
    private void RaiseSourceChanged()
    {
        OnPropertyChanged(nameof(HasSource));
        OnPropertyChanged(nameof(IsXmlMode));
        OnPropertyChanged(nameof(SourceLabel));
        StartCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Raises every property derived from Stats or ProblemFiles; call it after any counter change
    /// or after replacing either one.
    /// </summary>
    private void RaiseStatsChanged()
    {
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(UpdatedCount));
        OnPropertyChanged(nameof(SkippedCount));
        OnPropertyChanged(nameof(ProblemCount));
        OnPropertyChanged(nameof(HasProblems));
    }

    public enum ProcessingPhase { Idle, Scanning, Processing, Done }
    public enum LogKind { Info, Success, Skipped, Error }

    /// <summary>
    /// One bound log line; Time is captured when the entry is created.
    /// </summary>
    public sealed class LogEntry
    {
        public required string Message { get; init; }
        public LogKind Kind { get; init; }
        public DateTime Time { get; } = DateTime.Now;

        /// <summary>
        /// Formats the time as 24-hour hours, minutes and seconds.
        /// </summary>
        public string TimeString => Time.ToString("HH:mm:ss");
        /// <summary>
        /// Info entries get a neutral dot.
        /// </summary>
        public string Icon => Kind switch
        {
            LogKind.Success => "✓",
            LogKind.Skipped => "→",
            LogKind.Error   => "!",
            _               => "·",
        };
        public Brush IconBrush => Kind switch
        {
            LogKind.Success => Brushes.Green,
            LogKind.Skipped => Brushes.DarkOrange,
            LogKind.Error   => Brushes.Red,
            _               => Brushes.Gray,
        };
    }

    /// <summary>
    /// Plain mutable counters; HandleResult and ApplyResolvedProblemFilesAsync change them
    /// directly.
    /// </summary>
    public sealed class Statistics
    {
        public int Total;
        public int Updated;
        public int Skipped;
        public int Problems;
    }
}
