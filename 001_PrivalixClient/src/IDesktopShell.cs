using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privalix.Core.Import;
using Privalix.Core.Vault;

namespace Privalix.Client;

/// <summary>Masaüstü kabuğunun sunduğu pencere, diyalog ve platform işlemleri.</summary>
public interface IDesktopShell
{
    Task InfoAsync(string message, string title = "Privalix");
    Task ErrorAsync(string message, string title = "Privalix");
    Task<bool> ConfirmAsync(string message, string title = "Onay");

    /// <summary>Silme gibi geri alınamaz işlemlerde kullanılır.</summary>
    Task<bool> ConfirmDangerAsync(string message, string title = "Dikkat");

    /// <summary>Kullanıcıya seçenek sunar; diyalog kapatılırsa <see cref="ChoiceAnswer.Cancel"/> döner.</summary>
    Task<ChoiceAnswer> ChooseAsync(string message, string title);

    Task<string?> AskTextAsync(string title, string prompt, string initialValue = "");

    Task<IReadOnlyList<string>> PickFilesToAttachAsync();

    /// <summary>Markdown dosyaları için çok seçimli dosya açma penceresi.</summary>
    Task<IReadOnlyList<string>> PickMarkdownFilesAsync();

    Task<string?> PickFolderAsync(string title);

    /// <summary>
    /// Asked once per duplicate found, and the returned decision applies to that question only.
    /// </summary>
    Task<DuplicateDecision> AskDuplicateAsync(DuplicateQuestion question);

    /// <summary>Önerilen dosya adıyla kaydetme penceresi açar.</summary>
    Task<string?> PickSavePathAsync(string suggestedFileName);

    /// <summary>
    /// Both take a file system path and return nothing, so failures cannot be reported to the
    /// caller through the result.
    /// </summary>
    void OpenWithDefaultApp(string path);
    void RevealInFileManager(string path);

    /// <summary>
    /// Both id lists are passed so the export can cover either the current selection or every note
    /// currently listed.
    /// </summary>
    Task ShowExportAsync(
        PrivalixVault vault,
        IReadOnlyList<string> selectedIds,
        IReadOnlyList<string> visibleIds);

    Task ShowSettingsAsync(PrivalixVault vault, AppSettings settings);

    /// <summary>Notun sürüm geçmişini gösterir; geri yüklenen sürümü, pencere kapatılırsa <see langword="null"/> döner.</summary>
    Task<RestoredVersion?> ShowHistoryAsync(PrivalixVault vault, string noteId);

    bool IsShuttingDown { get; }

    bool IsDarkTheme { get; }

    void ApplyTheme(AppTheme theme);

    /// <summary>
    /// The timer's tick runs on the UI thread per IUiTimer; callers own the returned timer and
    /// start and stop it themselves.
    /// </summary>
    IUiTimer CreateTimer(TimeSpan interval, Action tick);
}
