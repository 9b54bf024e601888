/*
 * Turns each desktop-shell request into a WPF dialog, file picker or modal window owned by the
 * window given to the constructor. Every method shows its dialog synchronously and returns an
 * already-completed task, so the await in the caller finishes only after the user has closed the
 * dialog. Because WPF windows must be created on a dispatcher thread, these methods must be called
 * from the UI thread. A cancelled picker gives an empty list or null rather than an exception.
 * Timers wrap a DispatcherTimer, so their ticks run on the UI thread that created them.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Privalix.Client;
using Privalix.Core.Import;
using Privalix.Core.Vault;
using Privalix.App.Views;

namespace Privalix.App.Services;

/// <summary>WPF implementation of the desktop shell.</summary>
/// <remarks>
/// Supplies the dialogs, file pickers and windows that only the WPF program has.
/// </remarks>
public sealed class WpfShell : IDesktopShell
{
    /// <summary>
    /// Passed to every dialog helper and set as Owner of each window, so they open over the main
    /// window.
    /// </summary>
    private Window? _owner;

    public WpfShell(Window owner) => _owner = owner;

    public Task InfoAsync(string message, string title = "Privalix")
    {
        Dialogs.Info(_owner, message, title);
        return Task.CompletedTask;
    }

    public Task ErrorAsync(string message, string title = "Privalix")
    {
        Dialogs.Error(_owner, message, title);
        return Task.CompletedTask;
    }

    /// <summary>Asks for confirmation.</summary>
    public Task<bool> ConfirmAsync(string message, string title = "Onay")
        => Task.FromResult(Dialogs.Confirm(_owner, message, title));

    /// <summary>Asks for confirmation of a dangerous action.</summary>
    public Task<bool> ConfirmDangerAsync(string message, string title = "Dikkat")
        => Task.FromResult(Dialogs.ConfirmDanger(_owner, message, title));

    public Task<ChoiceAnswer> ChooseAsync(string message, string title)
    {
        // Only Yes and No map directly; any other result, such as closing the box, is treated as
        // Cancel.
        var answer = Dialogs.Choose(_owner, message, title) switch
        {
            MessageBoxResult.Yes => ChoiceAnswer.Yes,
            MessageBoxResult.No => ChoiceAnswer.No,
            _ => ChoiceAnswer.Cancel
        };
        return Task.FromResult(answer);
    }

    public Task<string?> AskTextAsync(string title, string prompt, string initialValue = "")
        => Task.FromResult(TextPrompt.Ask(_owner, title, prompt, initialValue));

    /// <summary>Lets the user pick files to attach to a note.</summary>
    public Task<IReadOnlyList<string>> PickFilesToAttachAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Nota eklenecek dosyaları seç",
            Multiselect = true,
            Filter = "Tüm belgeler|*.pdf;*.docx;*.doc;*.xlsx;*.xls;*.pptx;*.png;*.jpg;*.jpeg;*.gif;*.txt;*.csv|PDF|*.pdf|"
                     + "Word|*.docx;*.doc|Excel|*.xlsx;*.xls|Görseller|*.png;*.jpg;*.jpeg;*.gif;*.bmp|Tüm dosyalar|*.*",
        };
        // ShowDialog returns a nullable bool, and only true counts, so a cancelled or closed
        // dialog gives an empty array instead of null.
        return Task.FromResult<IReadOnlyList<string>>(dialog.ShowDialog(_owner) == true ? dialog.FileNames : Array.Empty<string>());
    }

    /// <summary>Lets the user pick Markdown files to import; a cancelled dialog gives an empty list.</summary>
    public Task<IReadOnlyList<string>> PickMarkdownFilesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "İçe aktarılacak Markdown dosyalarını seç",
            Multiselect = true,
            Filter = "Markdown|*.md;*.markdown;*.txt|Tüm dosyalar|*.*",
        };
        return Task.FromResult<IReadOnlyList<string>>(dialog.ShowDialog(_owner) == true ? dialog.FileNames : Array.Empty<string>());
    }

    public Task<string?> PickFolderAsync(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        // Gives null when the user cancels, so callers must check the result before using it.
        return Task.FromResult(dialog.ShowDialog(_owner) == true ? dialog.FolderName : null);
    }

    public Task<DuplicateDecision> AskDuplicateAsync(DuplicateQuestion question)
        => Task.FromResult(Dialogs.AskDuplicate(_owner, question));

    /// <summary>Asks where to save an export.</summary>
    public Task<string?> PickSavePathAsync(string suggestedFileName)
    {
        // The first filter follows the suggested name's extension. For example, "notes.pdf" gives
        // "Dosya|*.pdf", while a name with no extension gives "Dosya|*", which matches every file.
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            Filter = "Dosya|*" + Path.GetExtension(suggestedFileName) + "|Tüm dosyalar|*.*",
        };
        return Task.FromResult(dialog.ShowDialog(_owner) == true ? dialog.FileName : null);
    }

    public void OpenWithDefaultApp(string path) => Dialogs.OpenWithDefaultApp(path);

    public void RevealInFileManager(string path) => Dialogs.RevealInExplorer(path);

    public Task ShowExportAsync(PrivalixVault vault, IReadOnlyList<string> selectedIds,
        IReadOnlyList<string> visibleIds)
    {
        // ShowDialog blocks until the export window closes, so the completed task is returned only
        // after the user has finished.
        new ExportWindow(vault, selectedIds, visibleIds) { Owner = _owner }.ShowDialog();
        return Task.CompletedTask;
    }

    public Task ShowSettingsAsync(PrivalixVault vault, AppSettings settings)
    {
        new SettingsWindow(vault, settings) { Owner = _owner }.ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>The version chosen for restoring, or null if none was chosen.</summary>
    public Task<RestoredVersion?> ShowHistoryAsync(PrivalixVault vault, string noteId)
    {
        var view = new HistoryWindow(vault, noteId) { Owner = _owner };
        // A version is returned only when the window closes with true and a restored body is set;
        // true with no body still gives null.
        RestoredVersion? result = view.ShowDialog() == true && view.RestoredBody is not null
            ? new RestoredVersion(view.RestoredBody, view.RestoredTitle)
            : null;
        return Task.FromResult<RestoredVersion?>(result);
    }

    /// <summary>Whether the WPF application is gone or shutting down.</summary>
    public bool IsShuttingDown => App.IsShuttingDown;

    public bool IsDarkTheme => ThemeManager.IsDark;

    public void ApplyTheme(AppTheme theme) => ThemeManager.Apply(theme);

    public IUiTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(interval, tick);

    /// <summary>
    /// Adapts a DispatcherTimer to the shell's timer interface. It is created stopped, so the
    /// caller must call Start.
    /// </summary>
    private sealed class Timer : IUiTimer
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer;

        public Timer(TimeSpan interval, Action tick)
        {
            _timer = new System.Windows.Threading.DispatcherTimer { Interval = interval };
            // Ignores the sender and event arguments and just runs the action on each tick.
            _timer.Tick += (_, _) => tick();
        }

        public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}
