/*
 * Main-window view model for a notes vault. It holds the filters (scope, notebook, tag, search
 * text), the note list they produce, and an editor bound to one loaded note, and it writes every
 * change through the vault. Changing a filter runs ReloadNotes, which queries the vault and
 * rebuilds Notes. Changing SelectedNote saves the previous note, releases its edit lock and loads
 * the new one. Editor edits mark the note dirty and restart a debounced auto-save, and
 * SaveCurrentNote sends version conflicts to a user question. Four shell timers handle search
 * debounce, auto-save, polling of the database change tick for other computers' writes, and idle
 * auto-lock; own writes update the seen tick so polling ignores them.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Privalix.Client.Contracts;
using Privalix.Core.Attachments;
using Privalix.Core.Data;
using Privalix.Core.Import;
using Privalix.Core.Markdown;
using Privalix.Core.Model;
using Privalix.Core.Text;
using Privalix.Core.Vault;

namespace Privalix.Client.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Minimum gap between edit-lock refreshes. RefreshEditLockIfDue only runs on refresh-timer
    /// ticks, so with a 30-second refresh interval a refresh falls due at the tick 60 seconds after
    /// the last one, not at 45.
    /// </summary>
    private static readonly TimeSpan LockHeartbeatEvery = TimeSpan.FromSeconds(45);

    private readonly PrivalixVault _vault;
    private readonly AppSettings _settings;
    private readonly IDesktopShell _shell;
    /// <summary>
    /// Temporary copies written by OpenAttachment so the default app can open them; cleared in
    /// PrepareForShutdown and disposed in Dispose.
    /// </summary>
    private readonly TempFileVault _tempFiles = new();
    /// <summary>
    /// Each timer comes from the shell in the constructor and calls back on the UI side; the search
    /// and auto-save timers stop themselves in their own callbacks so they act as one-shot
    /// debouncers.
    /// </summary>
    private readonly IUiTimer _searchTimer;
    private readonly IUiTimer _autoSaveTimer;
    private readonly IUiTimer _refreshTimer;
    private readonly IUiTimer _idleTimer;

    /// <summary>
    /// Set to Scopes[0] in the constructor and only ever set to a member of Scopes afterwards, so
    /// IsTrashView and ReloadNotes read it without a null check.
    /// </summary>
    [ObservableProperty] private ScopeItem _selectedScope;

    [ObservableProperty] private NotebookNode? _selectedNotebook;

    [ObservableProperty] private TagItem? _selectedTag;

    [ObservableProperty] private NoteCard? _selectedNote;

    [ObservableProperty] private string _searchText = "";

    [ObservableProperty] private NoteSort _sortMode;

    [ObservableProperty] private string _editorTitle = "";

    [ObservableProperty] private string _editorBody = "";

    [ObservableProperty] private string _editorTags = "";

    [ObservableProperty] private bool _isEditorEnabled;

    [ObservableProperty] private bool _isPreviewVisible;

    [ObservableProperty] private double _editorFontSize;

    [ObservableProperty] private string _statusText = "";

    [ObservableProperty] private string _noteMetaText = "";

    [ObservableProperty] private string _notebookPathText = "";
    /// <summary>
    /// Refilled by UpdateNotebookPath each time the open note or the notebook tree changes.
    /// </summary>
    public ObservableCollection<NotebookCrumb> NotebookCrumbs { get; } = [];
    [ObservableProperty] private string _warningText = "";

    [ObservableProperty] private bool _hasWarning;

    [ObservableProperty] private bool _isDirty;

    [ObservableProperty] private string _listHeader = "Tüm notlar";

    [ObservableProperty] private int _listCount;

    /// <summary>
    /// The note loaded in the editor, kept apart from SelectedNote. Its Version is what the next
    /// save is checked against, so commands that change the note in the vault fetch it again
    /// afterwards.
    /// </summary>
    private Note? _currentNote;
    /// <summary>
    /// MinValue makes the first RefreshEditLockIfDue call refresh at once.
    /// </summary>
    private DateTime _lastLockHeartbeatUtc = DateTime.MinValue;
    /// <summary>
    /// Updated by MarkDirty and by outside callers of NoteActivity; CheckIdleTimeout measures
    /// idleness from it.
    /// </summary>
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private bool _shuttingDown;
    /// <summary>
    /// True while LoadNoteIntoEditor fills the editor properties, so their change handlers do not
    /// mark the freshly loaded note dirty.
    /// </summary>
    private bool _suppressEditorEvents;
    /// <summary>
    /// Last change tick this window has accounted for, either its own write (RecordOwnWrite) or a
    /// reload done by CheckForRemoteChanges.
    /// </summary>
    private long _lastSeenChangeTick;
    /// <summary>
    /// A selection handler that changes other selection properties sets this, so their handlers
    /// return early and the outer handler runs ReloadNotes once.
    /// </summary>
    private bool _selectionCascadeRunning;
    private bool _rebuildingNoteList;
    /// <summary>
    /// Keeps a second conflict dialog from opening when another save hits a conflict while the
    /// first question is still open.
    /// </summary>
    private bool _conflictQuestionOpen;

    /// <summary>
    /// Called only from CheckForRemoteChanges, so the heartbeat depends on the refresh timer and
    /// has nothing to refresh when no note is open.
    /// </summary>
    private void RefreshEditLockIfDue()
    {
        if (_currentNote == null) return;
        if (DateTime.UtcNow - _lastLockHeartbeatUtc < LockHeartbeatEvery) return;
        _lastLockHeartbeatUtc = DateTime.UtcNow;
        _vault.Notes.AcquireOrRefreshLock(_currentNote.Id, _vault.SessionId);
    }

    /// <summary>
    /// Order matters: timers are created before any loading, the change tick is read before the
    /// refresh timer starts so existing data is not taken for a remote change, and the first load
    /// runs before maintenance.
    /// </summary>
    public MainViewModel(PrivalixVault vault, AppSettings settings, IDesktopShell shell)
    {
        _vault = vault;
        _settings = settings;
        _shell = shell;

        // Fixed order: UpdateScopeCounts writes counts by index 0..3, and several handlers reset
        // to Scopes[0]. The pinned entry is the active scope with the onlyPinned filter, not a
        // scope of its own.
        Scopes =
        [
            new ScopeItem("Tüm notlar", "\uE8A5", NoteScope.Active),
            new ScopeItem("Sabitlenenler", "\uE718", NoteScope.Active, onlyPinned: true),
            new ScopeItem("Arşiv", "\uE7B8", NoteScope.Archived),
            new ScopeItem("Çöp kutusu", "\uE74D", NoteScope.Trash)
        ];
        _selectedScope = Scopes[0];
        // A missing or unparsable saved sort value falls back to PinnedThenUpdated instead of
        // throwing.
        _sortMode = Enum.TryParse<NoteSort>(settings.NoteSort, out NoteSort parsedSort) ? parsedSort : NoteSort.PinnedThenUpdated;
        _isPreviewVisible = settings.ShowPreviewPane;
        _editorFontSize = settings.EditorFontSize;

        // OnSearchTextChanged restarts this timer on every keystroke, so the list reloads once,
        // 280 ms after typing pauses.
        _searchTimer = NewTimer(TimeSpan.FromMilliseconds(280), () =>
        {
            _searchTimer.Stop();
            ReloadNotes();
        });
        // MarkDirty restarts this timer on every edit, so a save happens 1.2 s after the last
        // change rather than once per keystroke.
        _autoSaveTimer = NewTimer(TimeSpan.FromMilliseconds(1200), () =>
        {
            _autoSaveTimer.Stop();
            SaveCurrentNote();
        });
        // The setting is clamped to 5–300 seconds; a value of 2 polls every 5 s, and 600 polls
        // every 300 s.
        _refreshTimer = NewTimer(TimeSpan.FromSeconds(Math.Clamp(settings.RefreshSeconds, 5, 300)), CheckForRemoteChanges);
        // The idle check runs every 20 s, so the auto-lock fires up to 20 s after the configured
        // idle time has passed.
        _idleTimer = NewTimer(TimeSpan.FromSeconds(20), CheckIdleTimeout);
        _lastSeenChangeTick = _vault.Database.ReadChangeTick();
        _refreshTimer.Start();
        _idleTimer.Start();

        LoadEverything();
        RunStartupMaintenance();
    }

    /// <summary>
    /// All timers go through the shell, so this class has no UI framework timer of its own.
    /// </summary>
    private IUiTimer NewTimer(TimeSpan interval, Action tick) => _shell.CreateTimer(interval, tick);

    // ------------------------------------------------------------------
    // Sync

    public SyncScheduler? Sync { get; set; }

    /// <summary>
    /// Built on every read from the scheduler's static intervals and the last sync time in local
    /// HH:mm; the last-sync line is left out when LastSyncUtc is null.
    /// </summary>
    public string SyncToolTip
    {
        get
        {
            string state = Sync?.IsEnabled == true
                ? "Şimdi eşzamanla"
                : "Privalix Bulut kapalı — Ayarlar > Privalix Bulut";
            string cadence = $"\n\nKendiliğinden: {SyncScheduler.Interval.TotalMinutes:0} dakikada bir ve her kayıttan "
                             + $"{SyncScheduler.AfterEditDelay.TotalSeconds:0} saniye sonra.";
            string last = _settings.LastSyncUtc is { } at ? $"\nSon eşzamanlama: {at.ToLocalTime():HH:mm}" : "";
            return state + cadence + last;
        }
    }

    /// <summary>
    /// Read from the shell on every access, so ToggleTheme and RefreshToolbar raise change
    /// notifications to update the button.
    /// </summary>
    public string ThemeGlyph => _shell.IsDarkTheme ? "\uE706" : "\uE708";

    public string ThemeToolTip => _shell.IsDarkTheme ? "Açık temaya geç" : "Koyu temaya geç";

    [RelayCommand]
    private async Task SyncNow()
    {
        SyncScheduler? sync = Sync;
        if (sync == null || !sync.IsEnabled)
        {
            StatusText = "Privalix Bulut kapalı. Ayarlar > Privalix Bulut bölümünden açabilirsin.";
            return;
        }

        await sync.RunAsync("elle");
        CheckForRemoteChanges();
        OnPropertyChanged(nameof(SyncToolTip));
    }

    /// <summary>
    /// Raises change notifications for the three shell-dependent toolbar properties; OpenSettings
    /// calls it after the settings dialog closes.
    /// </summary>
    public void RefreshToolbar()
    {
        OnPropertyChanged(nameof(SyncToolTip));
        OnPropertyChanged(nameof(ThemeGlyph));
        OnPropertyChanged(nameof(ThemeToolTip));
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        _settings.Theme = _shell.IsDarkTheme ? AppTheme.Light : AppTheme.Dark;
        _shell.ApplyTheme(_settings.Theme);
        _settings.Save();
        OnPropertyChanged(nameof(ThemeGlyph));
        OnPropertyChanged(nameof(ThemeToolTip));
    }

    // ------------------------------------------------------------------
    // Collections

    public ObservableCollection<ScopeItem> Scopes { get; }

    /// <summary>
    /// Navigation tree with nested children and note counts rolled up from descendants, rebuilt by
    /// LoadNotebooks.
    /// </summary>
    public ObservableCollection<NotebookNode> NotebookTree { get; } = [];

    /// <summary>
    /// Flat list of all notebooks whose Name is the full path, sorted by that path; rebuilt
    /// alongside the tree.
    /// </summary>
    public ObservableCollection<NotebookNode> NotebookOptions { get; } = [];

    public ObservableCollection<TagItem> Tags { get; } = [];

    public ObservableCollection<NoteCard> Notes { get; } = [];

    /// <summary>
    /// Attachments of the open note; LoadNoteIntoEditor refills it and the attachment commands add
    /// and remove single items.
    /// </summary>
    public ObservableCollection<Attachment> CurrentAttachments { get; } = [];

    public string VaultFolder => _vault.Paths.Root;

    public PrivalixVault Vault => _vault;

    /// <summary>
    /// OnSelectedScopeChanged raises the change notification for this derived value.
    /// </summary>
    public bool IsTrashView => SelectedScope.Scope == NoteScope.Trash;

    /// <summary>
    /// Mirrors EditorBody; OnEditorBodyChanged raises its change notification.
    /// </summary>
    public string PreviewSource => EditorBody;

    /// <summary>
    /// Raised by the Lock command, which CheckIdleTimeout also runs.
    /// </summary>
    public event EventHandler? LockRequested;

    // ------------------------------------------------------------------
    // Loading

    private void LoadEverything()
    {
        LoadNotebooks();
        LoadTags();
        ReloadNotes();
        UpdateScopeCounts();
    }

    private void LoadNotebooks()
    {
        string? selectedId = SelectedNotebook?.Id;
        // On the first load the tree is empty and the set stays null, so every notebook starts
        // expanded. After that only the nodes left open stay open, even when none are.
        HashSet<string?>? expanded = NotebookTree.Count == 0 ? null : CollectExpanded(NotebookTree);

        NotebookTree.Clear();
        IReadOnlyList<Notebook> notebooks = _vault.Notebooks.GetAll();
        // Counts only each notebook's own active notes; BuildNodes adds the descendants' counts.
        Dictionary<string, int> noteCounts = CountNotesPerNotebook();
        // Root notebooks share the key "" because their ParentId is null. The tree is built down
        // from that key, so only notebooks reachable from a root appear in the tree.
        Dictionary<string, List<Notebook>> byParent = notebooks
            .GroupBy(n => n.ParentId ?? "")
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (NotebookNode root in BuildNodes("", byParent, noteCounts, expanded))
            NotebookTree.Add(root);

        NotebookOptions.Clear();
        // NotebookPath is asked once for the sort key and again for the display name, for each
        // notebook.
        foreach (Notebook notebook in notebooks.OrderBy(n => _vault.NotebookPath(n.Id), StringComparer.CurrentCultureIgnoreCase))
        {
            NotebookOptions.Add(new NotebookNode
            {
                Id = notebook.Id,
                ParentId = notebook.ParentId,
                Name = _vault.NotebookPath(notebook.Id)
            });
        }

        // The selection is looked up by id in the rebuilt tree so SelectedNotebook refers to a
        // current node. If the notebook no longer exists the selection is cleared. Setting it can
        // run OnSelectedNotebookChanged and through it ReloadNotes.
        if (selectedId != null)
        {
            NotebookNode? node = FindNode(NotebookTree, selectedId);
            if (node != null)
            {
                node.IsSelected = true;
                SelectedNotebook = node;
            }
            else
            {
                SelectedNotebook = null;
            }
        }

        // The breadcrumbs carry notebook names, so a rename or move shows up in the open note's
        // path.
        if (_currentNote != null)
            UpdateNotebookPath();
    }

    /// <summary>
    /// Depth-first walk that gathers the ids of expanded nodes at every level of the tree.
    /// </summary>
    private static HashSet<string?> CollectExpanded(IEnumerable<NotebookNode> nodes)
    {
        var set = new HashSet<string?>();
        void Walk(IEnumerable<NotebookNode> items)
        {
            foreach (NotebookNode node in items)
            {
                if (node.IsExpanded) set.Add(node.Id);
                Walk(node.Children);
            }
        }
        Walk(nodes);
        return set;
    }

    /// <summary>
    /// Recursive, lazy build of the nodes under parentKey. Each node's NoteCount is its own count
    /// plus its children's totals; a notebook with 2 notes whose children total 3 and 1 shows 6.
    /// </summary>
    private IEnumerable<NotebookNode> BuildNodes(string parentKey,
        Dictionary<string, List<Notebook>> byParent,
        Dictionary<string, int> counts,
        HashSet<string?>? expanded)
    {
        if (!byParent.TryGetValue(parentKey, out List<Notebook>? children)) yield break;
        foreach (Notebook notebook in children)
        {
            var node = new NotebookNode
            {
                Id = notebook.Id,
                ParentId = notebook.ParentId,
                Name = notebook.Name,
                NoteCount = counts.GetValueOrDefault(notebook.Id),
                IsExpanded = expanded == null || expanded.Contains(notebook.Id)
            };
            foreach (NotebookNode child in BuildNodes(notebook.Id, byParent, counts, expanded))
                node.Children.Add(child);
            node.NoteCount += node.Children.Sum(c => c.NoteCount);
            yield return node;
        }
    }

    /// <summary>
    /// One grouped query; notes in the trash, archived notes and notes without a notebook are not
    /// counted, and notebooks with no such notes are missing from the dictionary, which BuildNodes
    /// reads as 0.
    /// </summary>
    private Dictionary<string, int> CountNotesPerNotebook()
    {
        return _vault.Database.Read(connection =>
        {
            using Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT NotebookId, COUNT(*) FROM Notes\n" +
                                  "WHERE DeletedAt IS NULL AND IsArchived = 0 AND NotebookId IS NOT NULL\n" +
                                  "GROUP BY NotebookId;";
            using Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader();
            var result = new Dictionary<string, int>();
            while (reader.Read())
                result[reader.GetString(0)] = reader.GetInt32(1);
            return result;
        });
    }

    /// <summary>
    /// Depth-first search that returns the first node with the id, or null.
    /// </summary>
    private static NotebookNode? FindNode(IEnumerable<NotebookNode> nodes, string id)
    {
        foreach (NotebookNode node in nodes)
        {
            if (node.Id == id) return node;
            NotebookNode? found = FindNode(node.Children, id);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Tags with no notes are left out. If the selected tag has dropped to zero notes it is not
    /// found again, so SelectedTag becomes null and its handler reloads the list.
    /// </summary>
    private void LoadTags()
    {
        string? selectedId = SelectedTag?.Id;
        Tags.Clear();
        foreach (TagWithCount tag in _vault.Tags.GetAllWithCounts().Where(t => t.NoteCount > 0))
        {
            Tags.Add(new TagItem { Id = tag.Tag.Id, Name = tag.Tag.Name, NoteCount = tag.NoteCount });
        }
        SelectedTag = selectedId == null ? null : Tags.FirstOrDefault(t => t.Id == selectedId);
    }

    /// <summary>
    /// Indices match the fixed order of Scopes set in the constructor.
    /// </summary>
    private void UpdateScopeCounts()
    {
        Scopes[0].Count = _vault.Notes.CountIn(NoteScope.Active);
        Scopes[1].Count = _vault.Notes.CountPinned();
        Scopes[2].Count = _vault.Notes.CountIn(NoteScope.Archived);
        Scopes[3].Count = _vault.Notes.CountIn(NoteScope.Trash);
    }

    /// <summary>
    /// Non-empty search text always sorts by relevance whatever SortMode is. The list is capped at
    /// 800 notes.
    /// </summary>
    private void ReloadNotes()
    {
        string? previousId = SelectedNote?.Id;
        var query = new NoteQuery
        {
            SearchText = SearchText,
            NotebookId = SelectedNotebook?.Id,
            TagId = SelectedTag?.Id,
            OnlyPinned = SelectedScope.OnlyPinned,
            Scope = SelectedScope.Scope,
            Sort = string.IsNullOrWhiteSpace(SearchText) ? SortMode : NoteSort.Relevance,
            Limit = 800
        };

        IReadOnlyList<NoteSummary> summaries = _vault.Notes.Query(query);
        // A list control bound to SelectedNote sets it to null on Clear. The handler is held back
        // meanwhile, so the open note is not unloaded and loaded again (the editor keeps focus).
        _rebuildingNoteList = true;
        try
        {
            Notes.Clear();
            foreach (NoteSummary summary in summaries)
                Notes.Add(new NoteCard { Summary = summary });
        }
        finally
        {
            _rebuildingNoteList = false;
        }
        // Counts loaded cards, so it never goes above the 800 limit, whatever the number of
        // matches.
        ListCount = Notes.Count;
        ListHeader = BuildListHeader();

        // The reselected card is a new object, but OnSelectedNoteChanged returns early when its id
        // equals the open note's, so the editor is not reloaded.
        if (previousId != null)
        {
            NoteCard? card = Notes.FirstOrDefault(n => n.Id == previousId);
            if (card != null)
            {
                SelectedNote = card;
                return;
            }
        }

        // After a reload, SelectedNote may point at a card that was removed from Notes. Clearing
        // it unloads the editor; setting it to null runs the save-and-release path. When the list
        // control has already set it to null, that path runs here.
        if (SelectedNote != null && Notes.All(n => n.Id != SelectedNote.Id))
            SelectedNote = null;
        else if (SelectedNote == null && previousId != null)
            OnSelectedNoteChanged(null);
    }

    /// <summary>
    /// Order of precedence is search, then tag, then notebook, then scope title; for a search of "
    /// tax " the quoted text is trimmed to "tax".
    /// </summary>
    private string BuildListHeader()
    {
        if (!string.IsNullOrWhiteSpace(SearchText)) return "\"" + SearchText.Trim() + "\" araması";
        if (SelectedTag != null) return "#" + SelectedTag.Name;
        if (SelectedNotebook != null) return SelectedNotebook.Name;
        return SelectedScope.Title;
    }

    /// <summary>
    /// A retention of 0 or less turns purging off. The ids returned by the purge are passed to
    /// DeleteBlobs. A backup is made when none exists or the last one is more than 20 hours old.
    /// Any exception skips the remaining steps and only shows up in the status text.
    /// </summary>
    private void RunStartupMaintenance()
    {
        try
        {
            if (_settings.TrashRetentionDays > 0)
            {
                IReadOnlyList<string> gone = _vault.Notes.PurgeTrashOlderThan(_settings.TrashRetentionDays);
                if (gone.Count > 0) _vault.Attachments.DeleteBlobs(gone);
            }

            if (_settings.AutoBackupOnStart)
            {
                DateTimeOffset? last = _vault.Backups.LastBackupAt();
                if (last == null || DateTimeOffset.UtcNow - last.Value > TimeSpan.FromHours(20))
                    _vault.Backups.CreateRotatingBackup(10);
            }
        }
        catch (Exception ex)
        {
            StatusText = "Bakım işlemi atlandı: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // Selection & editing

    partial void OnSelectedScopeChanged(ScopeItem value)
    {
        OnPropertyChanged(nameof(IsTrashView));
        if (_selectionCascadeRunning) return;
        _selectionCascadeRunning = true;
        try
        {
            if (SelectedNotebook != null) SelectedNotebook.IsSelected = false;
            SelectedNotebook = null;
            SelectedTag = null;
        }
        finally
        {
            _selectionCascadeRunning = false;
        }
        ReloadNotes();
    }

    /// <summary>
    /// Picking a notebook clears the tag filter and switches to the all-notes scope, because a
    /// notebook is only browsed among active notes; picking one while in Archive lands in all
    /// notes. Clearing the notebook keeps the other filters.
    /// </summary>
    partial void OnSelectedNotebookChanged(NotebookNode? value)
    {
        if (_selectionCascadeRunning) return;
        _selectionCascadeRunning = true;
        try
        {
            if (value != null)
            {
                SelectedTag = null;
                if (SelectedScope.Scope != NoteScope.Active || SelectedScope.OnlyPinned)
                    SelectedScope = Scopes[0];
            }
        }
        finally
        {
            _selectionCascadeRunning = false;
        }
        ReloadNotes();
    }

    /// <summary>
    /// Same rules as the notebook handler: a tag filter replaces any notebook filter and forces the
    /// all-notes scope.
    /// </summary>
    partial void OnSelectedTagChanged(TagItem? value)
    {
        if (_selectionCascadeRunning) return;
        _selectionCascadeRunning = true;
        try
        {
            if (value != null)
            {
                if (SelectedNotebook != null) SelectedNotebook.IsSelected = false;
                SelectedNotebook = null;
                if (SelectedScope.Scope != NoteScope.Active || SelectedScope.OnlyPinned)
                    SelectedScope = Scopes[0];
            }
        }
        finally
        {
            _selectionCascadeRunning = false;
        }
        ReloadNotes();
    }

    /// <summary>
    /// Save must run while _currentNote is still the old note, and the lock is released for that
    /// note's id, before the new note replaces it. The second early return keeps a reselected card
    /// for the same note from reloading the editor.
    /// </summary>
    partial void OnSelectedNoteChanged(NoteCard? value)
    {
        if (value == null && _rebuildingNoteList) return;
        if (value != null && _currentNote != null && value.Id == _currentNote.Id) return;
        SaveCurrentNote();
        ReleaseCurrentLock();
        LoadNoteIntoEditor(value?.Id);
    }

    /// <summary>
    /// Stop then Start restarts the debounce interval.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>
    /// The sort is saved to settings at once, then the list reloads in the new order.
    /// </summary>
    partial void OnSortModeChanged(NoteSort value)
    {
        _settings.NoteSort = value.ToString();
        _settings.Save();
        ReloadNotes();
    }

    partial void OnEditorTitleChanged(string value) => MarkDirty();
    partial void OnEditorBodyChanged(string value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(PreviewSource));
    }

    /// <summary>
    /// Saved on every toggle, and saved again by PrepareForShutdown.
    /// </summary>
    partial void OnIsPreviewVisibleChanged(bool value)
    {
        _settings.ShowPreviewPane = value;
        _settings.Save();
    }

    /// <summary>
    /// Ignored while the editor is being filled or when no note is open. Each real edit restarts
    /// the auto-save delay and counts as activity for the idle lock.
    /// </summary>
    private void MarkDirty()
    {
        if (_suppressEditorEvents || _currentNote == null) return;
        IsDirty = true;
        StatusText = "Yazılıyor…";
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
        NoteActivity();
    }

    /// <summary>
    /// A null id, or an id the vault no longer has, leaves the editor empty and disabled. In the
    /// trash view the editor stays disabled so the note can only be restored or deleted.
    /// </summary>
    private void LoadNoteIntoEditor(string? noteId)
    {
        _suppressEditorEvents = true;
        try
        {
            _currentNote = noteId == null ? null : _vault.Notes.Get(noteId);
            EditorTitle = _currentNote?.Title ?? "";
            EditorBody = _currentNote?.Body ?? "";
            IsEditorEnabled = _currentNote != null && !IsTrashView;
            IsDirty = false;
            CurrentAttachments.Clear();
            EditorTags = "";
            HasWarning = false;
            WarningText = "";

            if (_currentNote == null)
            {
                NoteMetaText = "";
                StatusText = "";
                return;
            }

            foreach (Attachment attachment in _vault.Attachments.GetForNote(_currentNote.Id))
                CurrentAttachments.Add(attachment);

            EditorTags = string.Join(", ", TagNamesOf(_currentNote));
            UpdateNoteMeta();

            // Another computer's lock takes precedence over the trash warning. The check runs
            // before this session claims the lock below, so it only sees other sessions' locks.
            EditLockInfo? active = _vault.Notes.GetActiveLock(_currentNote.Id, _vault.SessionId);
            if (active != null)
            {
                HasWarning = true;
                WarningText = "Bu not şu anda \"" + active.MachineName + "\" bilgisayarında açık. İkiniz de yazarsanız değişiklikler çakışabilir.";
            }
            else if (IsTrashView)
            {
                HasWarning = true;
                WarningText = "Bu not çöp kutusunda. Düzenlemek için önce geri yükle.";
            }

            _vault.Notes.AcquireOrRefreshLock(_currentNote.Id, _vault.SessionId);
            StatusText = "Hazır";
        }
        finally
        {
            _suppressEditorEvents = false;
        }

        // Invoked after the finally block, once editor events are live again.
        RequestPreviewRefresh?.Invoke();
    }

    /// <summary>Önizleme görünürse yeniden çizdirir.</summary>
    public Action? RequestPreviewRefresh { get; set; }

    /// <summary>
    /// Tag ids are mapped to names through the full tag list; ids with no matching tag are dropped.
    /// A note without tags skips the lookup.
    /// </summary>
    private IReadOnlyList<string> TagNamesOf(Note note)
    {
        if (note.TagIds.Count == 0) return Array.Empty<string>();
        Dictionary<string, string> map = _vault.Tags.GetAllWithCounts()
            .ToDictionary(t => t.Tag.Id, t => t.Tag.Name);
        return note.TagIds.Select(id => map.GetValueOrDefault(id, "")).Where(n => n.Length > 0).ToList();
    }

    /// <summary>
    /// Words and tasks are counted from the editor text, not the stored body. The task part is
    /// inserted at index 1, so with 120 words and 2 of 5 tasks done the order is words, 2/5 tasks,
    /// update time; with no tasks that part is left out.
    /// </summary>
    private void UpdateNoteMeta()
    {
        UpdateNotebookPath();
        if (_currentNote == null)
        {
            NoteMetaText = "";
            return;
        }
        int words = MarkdownText.WordCount(EditorBody);
        (int done, int total) = MarkdownText.CountTasks(EditorBody);
        var parts = new List<string> { $"{words} kelime" };
        parts.Add("Güncelleme: " + _currentNote.UpdatedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", TurkishText.TurkishCulture));
        if (total > 0) parts.Insert(1, $"{done}/{total} görev");
        NoteMetaText = string.Join("   ·   ", parts);
    }

    /// <summary>
    /// Walks up the parent ids from the note's notebook, inserting at the front so the root comes
    /// first, and stops at a missing id or after 32 steps. The last crumb is flagged as the current
    /// notebook, and an empty chain shows the no-notebook text.
    /// </summary>
    private void UpdateNotebookPath()
    {
        NotebookCrumbs.Clear();
        if (_currentNote == null)
        {
            NotebookPathText = "";
            return;
        }
        Dictionary<string, Notebook> all = _vault.Notebooks.GetAll().ToDictionary(n => n.Id);
        var chain = new List<Notebook>();
        string? current = _currentNote.NotebookId;
        while (current != null && all.TryGetValue(current, out Notebook? notebook) && chain.Count < 32)
        {
            chain.Insert(0, notebook);
            current = notebook.ParentId;
        }
        for (int index = 0; index < chain.Count; index++)
            NotebookCrumbs.Add(new NotebookCrumb(chain[index].Id, chain[index].Name, index == chain.Count - 1));
        NotebookPathText = chain.Count == 0 ? "Deftersiz" : string.Join(" › ", chain.Select(n => n.Name));
    }

    [RelayCommand]
    private void GoToNotebook(NotebookCrumb? crumb)
    {
        if (crumb == null) return;
        NotebookNode? target = FindNode(NotebookTree, crumb.Id);
        if (target != null)
        {
            target.IsSelected = true;
            SelectedNotebook = target;
        }
    }

    /// <summary>
    /// The auto-save timer is stopped first so a pending tick does not save again. The edit goes
    /// into a clone, so _currentNote keeps its old version unless the save succeeds. An empty title
    /// is replaced by one derived from the body.
    /// </summary>
    public void SaveCurrentNote()
    {
        _autoSaveTimer.Stop();
        if (_currentNote == null || !IsDirty) return;

        var edited = _currentNote.Clone();
        edited.Title = string.IsNullOrWhiteSpace(EditorTitle)
            ? MarkdownText.DeriveTitle(EditorBody, 80)
            : EditorTitle.Trim();
        edited.Body = EditorBody;

        SaveResult result = _vault.Notes.Save(edited);
        switch (result.Outcome)
        {
            case SaveOutcome.Saved:
                // The stored note carries the new version, which the next save is checked against.
                _currentNote = result.Stored!;
                IsDirty = false;
                StatusText = "Kaydedildi · " + DateTime.Now.ToString("HH:mm:ss");
                UpdateNoteMeta();
                RefreshCardInPlace();
                RecordOwnWrite();
                Sync?.NoteChanged();
                break;

            case SaveOutcome.Conflict:
                // Not awaited. IsDirty stays true, so the text is kept and any later save tries
                // again.
                _ = HandleConflictAsync(edited, result.TheirVersion);
                break;

            case SaveOutcome.NotFound:
                // The edits are dropped; the reload unloads the note when it is no longer listed.
                IsDirty = false;
                ReloadNotes();
                StatusText = "Not bulunamadı; başka bir bilgisayarda silinmiş olabilir.";
                break;
        }
    }

    /// <summary>
    /// Yes stores the editor text as a separate conflict copy and opens it; No discards the edits
    /// and loads the stored version; any other answer keeps the note dirty, so the next save hits
    /// the conflict and asks again.
    /// </summary>
    private async Task HandleConflictAsync(Note mine, Note? theirs)
    {
        if (_conflictQuestionOpen) return;
        _conflictQuestionOpen = true;
        StatusText = "Kaydedilmedi — çakışma çözülmeyi bekliyor.";
        string theirName = theirs?.UpdatedBy ?? "başka bir bilgisayar";
        ChoiceAnswer answer;
        try
        {
            answer = await _shell.ChooseAsync(
                "Bu not sen yazarken \"" + theirName + "\" tarafından da değiştirildi.\n\n" +
                "EVET  → benim sürümümü ayrı bir kopya olarak kaydet\n" +
                "HAYIR → benim değişikliklerimi at, onlarınkini aç\n" +
                "İPTAL → düzenlemeye devam et (henüz kaydetme)", "Çakışma");
        }
        finally
        {
            _conflictQuestionOpen = false;
        }

        switch (answer)
        {
            case ChoiceAnswer.Yes:
                Note copy = _vault.Notes.SaveAsConflictCopy(mine);
                RecordOwnWrite();
                IsDirty = false;
                LoadEverything();
                // Selecting the copy runs OnSelectedNoteChanged: the save does nothing because
                // IsDirty is already false, then the old note's lock is released and the copy is
                // loaded.
                SelectedNote = Notes.FirstOrDefault(n => n.Id == copy.Id);
                StatusText = "Ayrı kopya olarak kaydedildi.";
                break;
            case ChoiceAnswer.No:
                IsDirty = false;
                LoadNoteIntoEditor(mine.Id);
                StatusText = "Diğer bilgisayarın sürümü yüklendi.";
                break;
            default:
                StatusText = "Kaydedilmedi — çakışma çözülmeyi bekliyor.";
                break;
        }
    }

    /// <summary>
    /// Updates the open note's card in place instead of reloading the list, which keeps list
    /// position and selection. A preview longer than 240 characters is cut to 240 with an ellipsis
    /// added; 300 characters become 240 plus the ellipsis.
    /// </summary>
    private void RefreshCardInPlace()
    {
        // The card is found by id: when another note is being opened, SelectedNote is already
        // that note's card.
        NoteCard? card = Notes.FirstOrDefault(n => n.Id == _currentNote?.Id);
        if (_currentNote == null || card == null) return;
        card.Summary.Title = _currentNote.Title;
        card.Summary.Preview = SnippetBuilder.Collapse(MarkdownText.ToPreviewText(_currentNote.Body));
        if (card.Summary.Preview.Length > 240)
            card.Summary.Preview = card.Summary.Preview[..240] + "…";
        card.Summary.UpdatedAt = _currentNote.UpdatedAt;
        card.Summary.AttachmentCount = CurrentAttachments.Count;
        card.Summary.TagNames = TagNamesOf(_currentNote).ToList();
        card.Refresh();
    }

    /// <summary>
    /// Any error from releasing is swallowed, so unloading or shutdown never fails on the lock.
    /// </summary>
    private void ReleaseCurrentLock()
    {
        if (_currentNote == null) return;
        try
        {
            _vault.Notes.ReleaseLock(_currentNote.Id, _vault.SessionId);
        }
        catch { /* kasayı taşırken temizlenmiş olabilir */ }
    }

    // ------------------------------------------------------------------
    // Background work

    /// <summary>
    /// Records the change tick after one of this window's own writes, as SaveCurrentNote does, so
    /// CheckForRemoteChanges does not take it for another computer's change and reload.
    /// </summary>
    private void RecordOwnWrite() => _lastSeenChangeTick = _vault.Database.ReadChangeTick();

    private void CheckForRemoteChanges()
    {
        try
        {
            long tick = _vault.Database.ReadChangeTick();
            // A tick that has not moved means nothing changed in the database, so the costly
            // reload of tree, tags, counts and list is skipped; only the edit lock's heartbeat runs.
            if (tick == _lastSeenChangeTick)
            {
                RefreshEditLockIfDue();
                return;
            }
            _lastSeenChangeTick = tick;

            // Id and version are taken before the reloads, because ReloadNotes can unload the note
            // and clear _currentNote.
            string? currentId = _currentNote?.Id;
            int? currentVersion = _currentNote?.Version;
            LoadNotebooks();
            LoadTags();
            UpdateScopeCounts();
            ReloadNotes();

            if (currentId == null) return;
            Note? fresh = _vault.Notes.Get(currentId);
            if (fresh == null)
            {
                HasWarning = true;
                WarningText = "Bu not başka bir bilgisayarda silinmiş.";
                return;
            }

            // A new version with unsaved edits only warns, and the text stays; the next save
            // reports the conflict. With no unsaved edits the editor simply loads the new version.
            if (fresh.Version != currentVersion)
            {
                if (IsDirty)
                {
                    HasWarning = true;
                    WarningText = "Bu notu \"" + fresh.UpdatedBy + "\" da değiştirdi. Kaydederken hangi sürümün kalacağı sorulacak.";
                }
                else
                {
                    LoadNoteIntoEditor(currentId);
                    StatusText = "\"" + fresh.UpdatedBy + "\" bilgisayarındaki değişiklikler alındı.";
                }
            }
            else if (_currentNote != null)
            {
                // Quiet ticks refresh the lock above; ticks where the database changed refresh it
                // here, after the reloads.
                RefreshEditLockIfDue();
            }
        }
        catch (Exception ex)
        {
            // Any failure during the poll is shown in the status text; the timer keeps running and
            // tries again on its next tick.
            StatusText = "Sunucu okunamadı: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------
    // Idle auto-lock

    public void NoteActivity() => _lastActivityUtc = DateTime.UtcNow;

    /// <summary>
    /// A setting of 0 or less disables auto-lock. The idle timer is stopped before locking so it
    /// does not fire again while locked; this method does not restart it.
    /// </summary>
    private void CheckIdleTimeout()
    {
        if (_settings.AutoLockMinutes <= 0) return;
        if (DateTime.UtcNow - _lastActivityUtc < TimeSpan.FromMinutes(_settings.AutoLockMinutes)) return;
        _idleTimer.Stop();
        LockCommand.Execute(null);
    }

    // ------------------------------------------------------------------
    // Commands

    [RelayCommand]
    private void NewNote()
    {
        SaveCurrentNote();
        string? notebookId = SelectedNotebook?.Id;
        Note note = _vault.Notes.Create(notebookId, "", "");
        if (SelectedTag != null)
            _vault.Notes.SetTags(note.Id, [SelectedTag.Name]);
        RecordOwnWrite();

        if (SelectedScope.Scope != NoteScope.Active || SelectedScope.OnlyPinned)
            SelectedScope = Scopes[0];

        SearchText = "";
        ReloadNotes();
        UpdateScopeCounts();
        // Selecting the new card loads it into the editor through OnSelectedNoteChanged.
        SelectedNote = Notes.FirstOrDefault(n => n.Id == note.Id);
        RequestTitleFocus?.Invoke();
    }

    /// <summary>
    /// Set by the view; NewNote invokes it so typing starts in the title.
    /// </summary>
    public Action? RequestTitleFocus { get; set; }

    [RelayCommand]
    private void TogglePin()
    {
        if (SelectedNote == null) return;
        _vault.Notes.SetPinned(SelectedNote.Id, !SelectedNote.IsPinned);
        // The pin moved the note's version; the editor's copy follows, so the next save is no
        // conflict.
        _currentNote = _vault.Notes.Get(SelectedNote.Id);
        Sync?.NoteChanged();
        RecordOwnWrite();
        ReloadNotes();
        UpdateScopeCounts();
    }

    [RelayCommand]
    private void ToggleArchive()
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        bool wasArchived = _currentNote.IsArchived;
        _vault.Notes.SetArchived(_currentNote.Id, !wasArchived);
        Sync?.NoteChanged();
        RecordOwnWrite();
        ReloadNotes();
        UpdateScopeCounts();
        // Set after the reload, which unloads the note when it leaves the list and clears the
        // status.
        StatusText = wasArchived ? "Arşivden çıkarıldı." : "Arşive alındı.";
    }

    [RelayCommand]
    private async Task DeleteNote()
    {
        if (_currentNote == null) return;

        string status;
        if (IsTrashView)
        {
            bool sure = await _shell.ConfirmDangerAsync("Bu not kalıcı olarak silinsin mi? Bu işlem geri alınamaz.", "Dikkat");
            if (!sure || _currentNote == null) return;
            IReadOnlyList<string> gone = _vault.Notes.DeleteForever(new[] { _currentNote.Id });
            _vault.Attachments.DeleteBlobs(gone);
            Sync?.NoteChanged();
            status = "Kalıcı olarak silindi.";
        }
        else
        {
            IsDirty = false;
            _vault.Notes.MoveToTrash(_currentNote.Id);
            Sync?.NoteChanged();
            status = "Çöp kutusuna taşındı.";
        }
        RecordOwnWrite();

        _currentNote = null;
        SelectedNote = null;
        LoadEverything();
        // Set after the reload, which empties the status along with the editor.
        StatusText = status;
    }

    [RelayCommand]
    private void RestoreNote()
    {
        if (_currentNote == null) return;
        _vault.Notes.RestoreFromTrash(_currentNote.Id);
        Sync?.NoteChanged();
        RecordOwnWrite();
        LoadEverything();
        StatusText = "Geri yüklendi.";
    }

    [RelayCommand]
    private async Task EmptyTrash()
    {
        // The count is read before the confirmation and is the number shown in the final status.
        int count = _vault.Notes.CountIn(NoteScope.Trash);
        if (count == 0)
        {
            await _shell.InfoAsync("Çöp kutusu zaten boş.", "Privalix");
            return;
        }

        bool sure = await _shell.ConfirmDangerAsync(
            $"Çöp kutusundaki {count} not kalıcı olarak silinecek. Emin misin?", "Dikkat");
        if (!sure) return;

        // The open note is saved and its lock released first, as a selection change would;
        // clearing _currentNote below skips both.
        SaveCurrentNote();
        ReleaseCurrentLock();
        IReadOnlyList<string> gone = _vault.Notes.EmptyTrash();
        _vault.Attachments.DeleteBlobs(gone);
        Sync?.NoteChanged();
        RecordOwnWrite();
        _currentNote = null;
        SelectedNote = null;
        LoadEverything();
        StatusText = $"{count} not kalıcı olarak silindi.";
    }

    [RelayCommand]
    private void DuplicateNote()
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        Note copy = _vault.Notes.Create(_currentNote.NotebookId, _currentNote.Title + " (kopya)", _currentNote.Body);
        IReadOnlyList<string> tags = TagNamesOf(_currentNote);
        if (tags.Count > 0) _vault.Notes.SetTags(copy.Id, tags);
        RecordOwnWrite();
        LoadEverything();
        SelectedNote = Notes.FirstOrDefault(n => n.Id == copy.Id);
        StatusText = "Kopyalandı.";
    }

    [RelayCommand]
    private void ApplyTags()
    {
        if (_currentNote == null) return;
        List<string> names = EditorTags.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('#')).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _vault.Notes.SetTags(_currentNote.Id, names);
        _vault.Tags.RemoveOrphans();
        Sync?.NoteChanged();
        RecordOwnWrite();
        _currentNote = _vault.Notes.Get(_currentNote.Id);
        LoadTags();
        RefreshCardInPlace();
        StatusText = "Etiketler güncellendi.";
    }

    [RelayCommand]
    private void MoveToNotebook(NotebookNode? target)
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        _vault.Notes.MoveToNotebook(_currentNote.Id, target?.Id);
        Sync?.NoteChanged();
        RecordOwnWrite();
        _currentNote = _vault.Notes.Get(_currentNote.Id);
        UpdateNoteMeta();
        LoadNotebooks();
        ReloadNotes();
        StatusText = target == null ? "Defterden çıkarıldı." : "\"" + target.Name + "\" defterine taşındı.";
    }

    [RelayCommand]
    private async Task NewNotebook()
    {
        string? name = await _shell.AskTextAsync("Yeni not defteri", "Defter adı:", "Yeni defter");
        if (name == null) return;
        Notebook notebook = _vault.Notebooks.Create(name, SelectedNotebook?.Id);
        RecordOwnWrite();
        LoadNotebooks();
        NotebookNode? node = FindNode(NotebookTree, notebook.Id);
        if (node != null)
        {
            node.IsSelected = true;
            SelectedNotebook = node;
        }
    }

    [RelayCommand]
    private async Task RenameNotebook(NotebookNode? node)
    {
        node ??= SelectedNotebook;
        if (node == null) return;
        string? name = await _shell.AskTextAsync("Defteri yeniden adlandır", "Yeni ad:", node.Name);
        if (name == null) return;
        _vault.Notebooks.Rename(node.Id, name);
        RecordOwnWrite();
        LoadNotebooks();
        ReloadNotes();
    }

    [RelayCommand]
    private async Task DeleteNotebook(NotebookNode? node)
    {
        node ??= SelectedNotebook;
        if (node == null) return;
        bool yes = await _shell.ConfirmAsync(
            "\"" + node.Name + "\" defteri silinsin mi?\n\nİçindeki notlar silinmez, \"defteri olmayan\" duruma geçer.", "Onay");
        if (!yes) return;
        _vault.Notebooks.Delete(node.Id);
        RecordOwnWrite();
        // The open note may have been in a deleted notebook. Its notebook is read again, so a later
        // save or conflict copy does not write the deleted id back; its unsaved text stays.
        if (_currentNote != null) _currentNote.NotebookId = _vault.Notes.Get(_currentNote.Id)?.NotebookId;
        // Clearing the selection before LoadEverything keeps the note query from filtering by the
        // deleted notebook.
        SelectedNotebook = null;
        LoadEverything();
    }

    [RelayCommand]
    private async Task RenameTag(TagItem? tag)
    {
        if (tag == null) return;
        string? name = await _shell.AskTextAsync("Etiketi yeniden adlandır", "Yeni ad:", tag.Name);
        // A name that is only '#' marks holds no tag; it is dropped like in ApplyTags, since Rename refuses it.
        if (name == null || name.Trim().TrimStart('#').Length == 0) return;
        SaveCurrentNote();
        try
        {
            // An InvalidOperationException from the rename is shown to the user and nothing is
            // reloaded.
            _vault.Tags.Rename(tag.Id, name);
        }
        catch (InvalidOperationException ex)
        {
            await _shell.ErrorAsync(ex.Message, "Privalix");
            return;
        }
        RecordOwnWrite();
        LoadTags();
        ReloadNotes();
        // A note still dirty after the save waits for its conflict's answer; its text stays and
        // only the tag names are brought up to date.
        if (_currentNote != null && !IsDirty) LoadNoteIntoEditor(_currentNote.Id);
        else if (_currentNote != null) EditorTags = string.Join(", ", TagNamesOf(_currentNote));
    }

    [RelayCommand]
    private async Task DeleteTag(TagItem? tag)
    {
        if (tag == null) return;
        bool yes = await _shell.ConfirmAsync(
            "\"#" + tag.Name + "\" etiketi tüm notlardan kaldırılsın mı?", "Onay");
        if (!yes) return;
        SaveCurrentNote();
        _vault.Tags.Delete(tag.Id);
        // Dropped from the open note too, so a conflict copy of its unsaved text does not link it.
        _currentNote?.TagIds.Remove(tag.Id);
        RecordOwnWrite();
        SelectedTag = null;
        LoadEverything();
        if (_currentNote != null && !IsDirty) LoadNoteIntoEditor(_currentNote.Id);
        else if (_currentNote != null) EditorTags = string.Join(", ", TagNamesOf(_currentNote));
    }

    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = "";
        SelectedTag = null;
        if (SelectedNotebook != null) { SelectedNotebook.IsSelected = false; SelectedNotebook = null; }
        SelectedScope = Scopes[0];
    }

    [RelayCommand]
    private async Task AddAttachment()
    {
        if (_currentNote == null) return;
        IReadOnlyList<string> paths = await _shell.PickFilesToAttachAsync();
        if (paths.Count > 0) await AttachFilesAsync(paths);
    }

    /// <summary>
    /// Fire-and-forget wrapper for callers that cannot await.
    /// </summary>
    public void AttachFiles(IEnumerable<string> paths) => _ = AttachFilesAsync(paths);

    /// <summary>
    /// Saves first so the note's version is current. Files over 25 MiB need a confirmation. The
    /// open note is checked again after each await because it can change during a dialog. A failed
    /// file is reported and the loop moves on to the next one.
    /// </summary>
    public async Task AttachFilesAsync(IEnumerable<string> paths)
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        int added = 0;
        foreach (string path in paths)
        {
            try
            {
                var file = new FileInfo(path);
                if (file.Length > 25L * 1024 * 1024
                    && !await _shell.ConfirmAsync(
                        $"\"{file.Name}\" dosyası {MimeTypes.HumanSize(file.Length)}. " +
                        "Büyük dosyalar eşitlemeyi yavaşlatabilir. Yine de eklensin mi?", "Onay"))
                    continue;
                if (_currentNote == null) return;
                Attachment attachment = _vault.Attachments.AddFile(_currentNote.Id, path);
                CurrentAttachments.Add(attachment);
                added++;
                // Images are also linked into the body; that body change marks the note dirty and
                // goes through auto-save.
                if (attachment.IsImage)
                    InsertIntoBody(AttachmentLink.ImageMarkdown(attachment.Id, attachment.FileName));
            }
            catch (Exception ex)
            {
                await _shell.ErrorAsync("\"" + Path.GetFileName(path) + "\" eklenemedi:\n" + ex.Message, "Privalix");
            }
        }

        if (added == 0 || _currentNote == null) return;
        RecordOwnWrite();
        // Fetched again because adding attachments can change the note's stored version.
        _currentNote = _vault.Notes.Get(_currentNote.Id);
        RefreshCardInPlace();
        StatusText = added == 1 ? "1 dosya eklendi." : $"{added} dosya eklendi.";
    }

    /// <summary>
    /// Same flow as AttachFilesAsync for in-memory image bytes, with no size confirmation. The
    /// error dialog is not awaited.
    /// </summary>
    public void AttachImageBytes(byte[] content, string fileName)
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        try
        {
            Attachment attachment = _vault.Attachments.Add(_currentNote.Id, fileName, content);
            RecordOwnWrite();
            CurrentAttachments.Add(attachment);
            InsertIntoBody(AttachmentLink.ImageMarkdown(attachment.Id, attachment.FileName));
            _currentNote = _vault.Notes.Get(_currentNote.Id);
            RefreshCardInPlace();
            StatusText = "Görsel eklendi.";
        }
        catch (Exception ex)
        {
            _ = _shell.ErrorAsync("Görsel eklenemedi: " + ex.Message, "Privalix");
        }
    }

    /// <summary>Editörün seçili yerine markdown ekler.</summary>
    public Action<string>? InsertAtCaret { get; set; }

    /// <summary>
    /// With no caret callback from the view, the markdown is appended on a new line; that
    /// assignment goes through MarkDirty like any edit.
    /// </summary>
    private void InsertIntoBody(string markdown)
    {
        if (InsertAtCaret != null) InsertAtCaret(markdown);
        else EditorBody = EditorBody + Environment.NewLine + markdown;
    }

    [RelayCommand]
    private async Task OpenAttachment(Attachment? attachment)
    {
        if (attachment == null) return;
        if (NotYetDownloaded(attachment)) return;
        if (TempFileVault.IsRisky(attachment.FileName)
            && !await _shell.ConfirmDangerAsync(
                "\"" + attachment.FileName + "\" çalıştırılabilir bir dosya. " +
                "Açmak, içindeki programı çalıştırır.\n\n" +
                "Yalnızca bu dosyayı kendiniz eklediyseniz ve neyin çalışacağını biliyorsanız devam edin.", "Dikkat"))
            return;

        try
        {
            byte[] content = _vault.Attachments.ReadContent(attachment);
            string path = _tempFiles.Write(attachment.FileName, content);
            _shell.OpenWithDefaultApp(path);
            StatusText = "\"" + attachment.FileName + "\" açıldı (geçici kopya kilitlenince silinir).";
        }
        catch (Exception ex)
        {
            await _shell.ErrorAsync("Dosya açılamadı: " + ex.Message, "Privalix");
        }
    }

    /// <summary>
    /// When the blob is missing it calls Sync?.NoteChanged, sets a status message and returns true
    /// so the caller stops.
    /// </summary>
    private bool NotYetDownloaded(Attachment attachment)
    {
        if (_vault.Attachments.HasBlob(attachment.Sha256)) return false;
        StatusText = "\"" + attachment.FileName + "\" henüz bu bilgisayara inmedi; eşitleme bitince açılabilecek.";
        Sync?.NoteChanged();
        return true;
    }

    /// <summary>
    /// Looks in the open note's attachments first, then in the vault; a null result makes
    /// OpenAttachment return at once.
    /// </summary>
    public void OpenAttachmentById(string attachmentId)
    {
        Attachment? attachment = CurrentAttachments.FirstOrDefault(a => a.Id == attachmentId)
                                 ?? _vault.Attachments.Get(attachmentId);
        _ = OpenAttachment(attachment);
    }

    [RelayCommand]
    private async Task SaveAttachmentAs(Attachment? attachment)
    {
        if (attachment == null) return;
        if (NotYetDownloaded(attachment)) return;
        string? path = await _shell.PickSavePathAsync(attachment.FileName);
        if (path == null) return;
        try
        {
            File.WriteAllBytes(path, _vault.Attachments.ReadContent(attachment));
            StatusText = "Kaydedildi: " + path;
        }
        catch (Exception ex)
        {
            await _shell.ErrorAsync("Kaydedilemedi: " + ex.Message, "Privalix");
        }
    }

    [RelayCommand]
    private void InsertAttachmentLink(Attachment? attachment)
    {
        if (attachment == null) return;
        InsertIntoBody(attachment.IsImage
            ? AttachmentLink.ImageMarkdown(attachment.Id, attachment.FileName)
            : AttachmentLink.FileMarkdown(attachment.Id, attachment.FileName));
    }

    [RelayCommand]
    private async Task RemoveAttachment(Attachment? attachment)
    {
        if (attachment == null || _currentNote == null) return;
        if (!await _shell.ConfirmAsync("\"" + attachment.FileName + "\" bu nottan silinsin mi?", "Onay")) return;
        if (_currentNote == null) return;
        _vault.Attachments.Delete(attachment.Id);
        RecordOwnWrite();
        CurrentAttachments.Remove(attachment);

        string cleaned = AttachmentLink.RemoveReferences(EditorBody, attachment.Id);
        if (cleaned != EditorBody)
        {
            EditorBody = cleaned;
            SaveCurrentNote();
        }

        _currentNote = _vault.Notes.Get(_currentNote.Id);
        RefreshCardInPlace();
        StatusText = "Ek silindi.";
    }

    /// <summary>Ctrl tıklayarak seçilen notlar; dışa aktarma bunları hedefler, yoksa görünen liste.</summary>
    public List<string> MultiSelectedIds { get; } = [];

    [RelayCommand]
    private async Task ExportPdf()
    {
        SaveCurrentNote();
        await _shell.ShowExportAsync(_vault, CurrentSelectionIds(), VisibleNoteIds());
    }

    [RelayCommand]
    private async Task ImportMarkdownFiles()
    {
        IReadOnlyList<string> paths = await _shell.PickMarkdownFilesAsync();
        if (paths.Count > 0) await ImportPathsAsync(paths);
    }

    [RelayCommand]
    private async Task ImportMarkdownFolder()
    {
        string? folder = await _shell.PickFolderAsync("İçe aktarılacak Markdown klasörünü seç");
        if (folder != null) await ImportPathsAsync([folder]);
    }

    /// <summary>
    /// When nothing importable is found the user is told and nothing is saved. Imports go into the
    /// selected notebook, and duplicates are settled through the shell's callback.
    /// </summary>
    public async Task ImportPathsAsync(IReadOnlyList<string> paths)
    {
        IReadOnlyList<ImportSource> sources = MarkdownImporter.Collect(paths);
        if (sources.Count == 0)
        {
            await _shell.InfoAsync("Seçilen yerde .md dosyası bulunamadı.", "İçe aktar");
            return;
        }

        SaveCurrentNote();
        StatusText = $"{sources.Count} dosya içe aktarılıyor…";
        ImportReport report;
        try
        {
            report = await new MarkdownImporter(_vault).ImportAsync(
                sources, SelectedNotebook?.Id, _shell.AskDuplicateAsync);
        }
        catch (Exception ex)
        {
            await _shell.ErrorAsync("İçe aktarılamadı: " + ex.Message, "Privalix");
            return;
        }

        // After a successful import the filters are reset so the imported notes are listed, and
        // the editor is unloaded before the reload. The first newly created note is opened, or
        // else the first imported one, or else the first card.
        if (report.NoteIds.Count > 0)
        {
            Sync?.NoteChanged();
            RecordOwnWrite();
            LoadNotebooks();
            LoadTags();
            if (SelectedScope.Scope != NoteScope.Active || SelectedScope.OnlyPinned)
                SelectedScope = Scopes[0];
            SearchText = "";
            SelectedNote = null;
            ReloadNotes();
            UpdateScopeCounts();
            string open = report.CreatedNoteIds.Count > 0 ? report.CreatedNoteIds[0] : report.NoteIds[0];
            SelectedNote = Notes.FirstOrDefault(n => n.Id == open) ?? Notes.FirstOrDefault();
        }

        // The status shows the first line of the short summary; a detail dialog follows only for
        // more than one file or when any were skipped.
        StatusText = report.Summary(0).Split('\n')[0];
        if (report.Total > 1 || report.Skipped.Count > 0)
            await _shell.InfoAsync(report.Summary(12), "İçe aktarma tamamlandı");
    }

    /// <summary>
    /// A multi-selection counts only with more than one id; otherwise the open note, or none.
    /// </summary>
    private IReadOnlyList<string> CurrentSelectionIds()
    {
        if (MultiSelectedIds.Count > 1) return MultiSelectedIds.ToArray();
        return _currentNote == null ? Array.Empty<string>() : [_currentNote.Id];
    }

    /// <summary>
    /// A copy of the ids of the currently listed cards, in list order.
    /// </summary>
    private IReadOnlyList<string> VisibleNoteIds()
    {
        var ids = new List<string>();
        ids.AddRange(Notes.Select(n => n.Id));
        return ids;
    }

    [RelayCommand]
    private async Task OpenSettings()
    {
        SaveCurrentNote();
        await _shell.ShowSettingsAsync(_vault, _settings);
        if (_shuttingDown || _shell.IsShuttingDown) return;
        EditorFontSize = _settings.EditorFontSize;
        RefreshToolbar();
        _refreshTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(_settings.RefreshSeconds, 5, 300));
        try
        {
            LoadEverything();
        }
        catch (ObjectDisposedException)
        {
            // Tam çıkış esnasında bu pencere kapanabilir.
        }
    }

    [RelayCommand]
    private async Task ShowHistory()
    {
        if (_currentNote == null) return;
        SaveCurrentNote();
        RestoredVersion? restored = await _shell.ShowHistoryAsync(_vault, _currentNote.Id);
        if (restored != null && _currentNote != null)
        {
            EditorBody = restored.Body;
            if (restored.Title != null) EditorTitle = restored.Title;
            IsDirty = true;
            SaveCurrentNote();
            StatusText = "Eski sürüm geri yüklendi.";
        }
    }

    [RelayCommand]
    private void Lock()
    {
        SaveCurrentNote();
        LockRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenVaultFolder() => _shell.RevealInFileManager(_vault.Paths.Root);

    [RelayCommand]
    private void TogglePreview() => IsPreviewVisible = !IsPreviewVisible;

    [RelayCommand]
    private void FocusSearch() => RequestSearchFocus?.Invoke();

    public Action? RequestSearchFocus { get; set; }

    // ------------------------------------------------------------------

    public void PrepareForShutdown()
    {
        _shuttingDown = true;
        _searchTimer.Stop();
        _autoSaveTimer.Stop();
        _refreshTimer.Stop();
        _idleTimer.Stop();
        try { SaveCurrentNote(); } catch { /* en kötü durumda son sürüm belgede kalır */ }
        ReleaseCurrentLock();
        _tempFiles.Clear();
        _settings.EditorFontSize = EditorFontSize;
        _settings.ShowPreviewPane = IsPreviewVisible;
        _settings.Save();
    }

    /// <summary>
    /// Runs the full shutdown path before disposing the temporary file store.
    /// </summary>
    public void Dispose()
    {
        PrepareForShutdown();
        _tempFiles.Dispose();
    }
}
