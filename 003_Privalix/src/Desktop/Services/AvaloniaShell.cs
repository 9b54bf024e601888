using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Privalix.Client;
using Privalix.Core.Import;
using Privalix.Core.Vault;
using Privalix.Desktop.Views;

namespace Privalix.Desktop.Services;

/// <summary>Avalonia implementation of the desktop shell: dialogs, pickers and windows over the owner window.</summary>
public sealed class AvaloniaShell : IDesktopShell
{
    private readonly Window _owner;

    public AvaloniaShell(Window owner) => _owner = owner;

    public Task InfoAsync(string message, string title = "Privalix") => Dialogs.InfoAsync(_owner, message, title);

    public Task ErrorAsync(string message, string title = "Privalix") => Dialogs.ErrorAsync(_owner, message, title);

    public Task<bool> ConfirmAsync(string message, string title = "Onay") => Dialogs.ConfirmAsync(_owner, message, title);

    public Task<bool> ConfirmDangerAsync(string message, string title = "Dikkat")
        => Dialogs.ConfirmDangerAsync(_owner, message, title);

    public Task<ChoiceAnswer> ChooseAsync(string message, string title) => Dialogs.ChooseAsync(_owner, message, title);

    public Task<string?> AskTextAsync(string title, string prompt, string initialValue = "")
        => Dialogs.AskTextAsync(_owner, title, prompt, initialValue);

    public Task<DuplicateDecision> AskDuplicateAsync(DuplicateQuestion question) => Dialogs.AskDuplicateAsync(_owner, question);

    public Task<IReadOnlyList<string>> PickFilesToAttachAsync()
        => PickFilesAsync("Nota eklenecek dosyaları seç", null);

    public Task<IReadOnlyList<string>> PickMarkdownFilesAsync()
        => PickFilesAsync("İçe aktarılacak Markdown dosyalarını seç",
            [new FilePickerFileType("Markdown") { Patterns = ["*.md", "*.markdown"] }]);

    private async Task<IReadOnlyList<string>> PickFilesAsync(string title, IReadOnlyList<FilePickerFileType>? types)
    {
        var files = await _owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = types
        });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var folders = await _owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickSavePathAsync(string suggestedFileName)
    {
        var file = await _owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            DefaultExtension = Path.GetExtension(suggestedFileName).TrimStart('.')
        });
        return file?.TryGetLocalPath();
    }

    public void OpenWithDefaultApp(string path) => Launch(path);

    public void RevealInFileManager(string path) => Reveal(path);

    /// <summary>Opens a web or mail address with the system's handler; failures are ignored.</summary>
    public static void OpenUrl(string url) => Launch(url);

    /// <summary>Shows a file or folder in the system's file manager; failures are ignored.</summary>
    public static void Reveal(string path)
    {
        if (OperatingSystem.IsWindows())
            Start("explorer", File.Exists(path) ? "/select," + path : path);
        else if (OperatingSystem.IsMacOS())
            Start("open", File.Exists(path) ? ["-R", path] : [path]);
        else
            Start("xdg-open", File.Exists(path) ? Path.GetDirectoryName(path) ?? path : path);
    }

    private static void Launch(string target)
        => Start(OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open", target);

    private static void Start(string program, params string[] arguments)
    {
        try
        {
            Process.Start(program, arguments)?.Dispose();
        }
        catch
        {
            // No handler on this system (xdg-open missing): nothing opens.
        }
    }

    public Task ShowExportAsync(PrivalixVault vault, IReadOnlyList<string> selectedIds, IReadOnlyList<string> visibleIds)
        => new ExportWindow(vault, selectedIds, visibleIds).ShowDialog(_owner);

    public Task ShowSettingsAsync(PrivalixVault vault, AppSettings settings)
        => new SettingsWindow(vault, settings).ShowDialog(_owner);

    public async Task<RestoredVersion?> ShowHistoryAsync(PrivalixVault vault, string noteId)
    {
        var window = new HistoryWindow(vault, noteId);
        await window.ShowDialog(_owner);
        return window.Restored;
    }

    public bool IsShuttingDown => App.IsShuttingDown;

    public bool IsDarkTheme => App.IsDark;

    public void ApplyTheme(AppTheme theme) => App.ApplyTheme(theme);

    public IUiTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(interval, tick);

    private sealed class Timer : IUiTimer
    {
        private readonly DispatcherTimer _timer;

        public Timer(TimeSpan interval, Action tick)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (_, _) => tick();
        }

        public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}
