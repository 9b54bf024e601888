/*
 * Test harness for the client view-model tests. ManualTimer replaces the UI timers, so a test
 * fires each tick itself. FakeShell answers every dialog and picker from properties the test sets
 * beforehand, and it records messages, duplicate questions, opened paths and created timers.
 * ClientKit ties a fresh PIN-protected vault in a temporary folder to such a shell and builds the
 * view model on them lazily. The shell holds no timers until Model is first read, so the timer
 * accessors are only usable after that.
 */
using System.Runtime.CompilerServices;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Import;
using Privalix.Core.Vault;

namespace Privalix.Tests.Client;

/// <summary>A timer the test ticks by hand.</summary>
public sealed class ManualTimer(TimeSpan interval, Action tick) : IUiTimer
{
    /// <summary>
    /// Tests read this back to see the interval the view model asked for, e.g. a 5-second refresh
    /// poll.
    /// </summary>
    public TimeSpan Interval { get; set; } = interval;
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Start and Stop only flip IsRunning; nothing fires until the test calls Tick.
    /// </summary>
    public void Start() => IsRunning = true;
    public void Stop() => IsRunning = false;

    /// <summary>One tick, as the UI thread would run it while the timer is started.</summary>
    public void Tick()
    {
        // Ticking a stopped timer fails the test, so each Tick also checks that the view model had
        // started this timer.
        Assert.True(IsRunning, "the timer is not running");
        tick();
    }
}

/// <summary>The test's own shell: answers are set by the test, what the view model asked for is recorded.</summary>
public sealed class FakeShell : IDesktopShell
{
    /// <summary>
    /// Every timer created through CreateTimer, in creation order.
    /// </summary>
    public List<ManualTimer> Timers { get; } = [];
    /// <summary>
    /// These positional accessors assume the search, autosave, refresh and idle timers are created
    /// in this order. They throw ArgumentOutOfRangeException if read before the model exists.
    /// </summary>
    public ManualTimer SearchTimer => Timers[0];
    public ManualTimer AutoSaveTimer => Timers[1];
    public ManualTimer RefreshTimer => Timers[2];
    public ManualTimer IdleTimer => Timers[3];

    /// <summary>
    /// Text of each info, error, confirm, danger and choice dialog, in call order; text prompts are
    /// not recorded here.
    /// </summary>
    public List<string> Messages { get; } = [];
    public bool ConfirmAnswer { get; set; } = true;
    public bool DangerAnswer { get; set; } = true;
    public ChoiceAnswer Choice { get; set; } = ChoiceAnswer.Cancel;
    /// <summary>
    /// AskTextAsync dequeues one answer per prompt, so a test enqueues one for each prompt it
    /// expects; an empty queue throws InvalidOperationException.
    /// </summary>
    public Queue<string?> TextAnswers { get; } = new();
    /// <summary>
    /// Returned by both the attachment picker and the Markdown file picker.
    /// </summary>
    public IReadOnlyList<string> FilesToPick { get; set; } = [];
    public string? FolderToPick { get; set; }
    public string? SavePath { get; set; }
    public List<DuplicateQuestion> DuplicateQuestions { get; } = [];
    /// <summary>
    /// Answer given to each duplicate import question unless a test changes it: skip.
    /// </summary>
    public DuplicateDecision DuplicateAnswer { get; set; } = new(DuplicateChoice.Skip, false);
    public List<string> OpenedPaths { get; } = [];
    public RestoredVersion? HistoryPick { get; set; }

    public Task InfoAsync(string message, string title = "Privalix") { Messages.Add(message); return Task.CompletedTask; }
    public Task ErrorAsync(string message, string title = "Privalix") { Messages.Add(message); return Task.CompletedTask; }
    public Task<bool> ConfirmAsync(string message, string title = "Onay") { Messages.Add(message); return Task.FromResult(ConfirmAnswer); }
    public Task<bool> ConfirmDangerAsync(string message, string title = "Dikkat") { Messages.Add(message); return Task.FromResult(DangerAnswer); }
    public Task<ChoiceAnswer> ChooseAsync(string message, string title) { Messages.Add(message); return Task.FromResult(Choice); }
    public Task<string?> AskTextAsync(string title, string prompt, string initialValue = "") => Task.FromResult(TextAnswers.Dequeue());
    public Task<IReadOnlyList<string>> PickFilesToAttachAsync() => Task.FromResult(FilesToPick);
    public Task<IReadOnlyList<string>> PickMarkdownFilesAsync() => Task.FromResult(FilesToPick);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(FolderToPick);
    public Task<DuplicateDecision> AskDuplicateAsync(DuplicateQuestion question)
    {
        DuplicateQuestions.Add(question);
        return Task.FromResult(DuplicateAnswer);
    }
    public Task<string?> PickSavePathAsync(string suggestedFileName) => Task.FromResult(SavePath);
    public void OpenWithDefaultApp(string path) => OpenedPaths.Add(path);
    public void RevealInFileManager(string path) { }
    public Task ShowExportAsync(PrivalixVault vault, IReadOnlyList<string> selectedIds, IReadOnlyList<string> visibleIds) => Task.CompletedTask;
    public Task ShowSettingsAsync(PrivalixVault vault, AppSettings settings) => Task.CompletedTask;
    public Task<RestoredVersion?> ShowHistoryAsync(PrivalixVault vault, string noteId) => Task.FromResult(HistoryPick);
    public bool IsShuttingDown => false;
    public bool IsDarkTheme => false;
    public void ApplyTheme(AppTheme theme) { }

    /// <summary>
    /// Records each timer so the test can reach it through the positional accessors above.
    /// </summary>
    public IUiTimer CreateTimer(TimeSpan interval, Action tick)
    {
        var timer = new ManualTimer(interval, tick);
        Timers.Add(timer);
        return timer;
    }
}

/// <summary>An empty vault in a temporary folder, a shell and the view model on them.</summary>
public sealed class ClientKit : IDisposable
{
    /// <summary>
    /// Used to create the vault and again by OpenOtherSession to reopen it.
    /// </summary>
    public const string Pin = "246810";

    /// <summary>
    /// Runs once when the test assembly loads, before any test. It points
    /// AppSettings.SettingsFolder at one throwaway temp folder for the whole run rather than the
    /// user's folder.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepSettingsOutOfTheUserFolder() =>
        AppSettings.SettingsFolder = Path.Combine(Path.GetTempPath(), "privalix-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Unique per kit. WriteFile uses the sibling folder Folder + "-files", so source files for
    /// imports and attachments sit outside the vault folder.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "privalix-vault-" + Guid.NewGuid().ToString("N"));
    public PrivalixVault Vault { get; }
    /// <summary>
    /// Auto backup is off and retention is 0; the startup-maintenance test sets both itself before
    /// it first reads Model.
    /// </summary>
    public AppSettings Settings { get; } = new() { AutoBackupOnStart = false, TrashRetentionDays = 0 };
    public FakeShell Shell { get; private set; } = new();
    private MainViewModel? _model;

    public ClientKit()
    {
        // Argon2Params.Fast keeps key derivation quick in tests; the 32 random bytes are fresh for
        // each kit and the out value is discarded.
        Vault = PrivalixVault.Create(new PrivalixPaths(Folder), Pin, out _, CryptoRandom.Bytes(32), Argon2Params.Fast).Vault!;
    }

    /// <summary>The view model, built on first use so a test can put notes in first.</summary>
    public MainViewModel Model => _model ??= new MainViewModel(Vault, Settings, Shell);

    /// <summary>A second program on the same vault folder: another session.</summary>
    public PrivalixVault OpenOtherSession() => PrivalixVault.OpenWithPin(new PrivalixPaths(Folder), Pin).Vault!;

    /// <summary>
    /// Writes text under Folder + "-files", creating any subfolders named in relativePath. It
    /// returns the full path, which tests then hand to the shell's pickers.
    /// </summary>
    public string WriteFile(string relativePath, string text)
    {
        string path = Path.Combine(Folder + "-files", relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The model is disposed before the vault it uses. Folder deletion swallows IOException, which
    /// also covers DirectoryNotFoundException when no file was ever written.
    /// </summary>
    public void Dispose()
    {
        _model?.Dispose();
        Vault.Dispose();
        foreach (string folder in new[] { Folder, Folder + "-files" })
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
    }
}
