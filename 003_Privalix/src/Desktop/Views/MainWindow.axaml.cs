/*
 * Hosts the main note-editing window around an opened vault. The constructor builds a
 * MainViewModel, gives it callbacks for inserting text and focusing controls, and wires up
 * activity tracking, the native macOS menu and drag-and-drop. The model's lock request is passed
 * on to the window's owner. Editor actions (formatting, image paste, list continuation) rebuild
 * the Markdown text and write it to Model.EditorBody, then set the caret or selection on BodyBox.
 * The preview redraws whenever the model changes the preview source or its visibility. Window size
 * comes from AppSettings at startup and is written back when the window closes or before locking.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Import;
using Privalix.Core.Vault;
using Privalix.Desktop.Services;
using Markdown.Avalonia;

namespace Privalix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same settings instance is handed to the view model; window geometry is read from it and
    /// written back into it.
    /// </summary>
    private readonly AppSettings _settings;
    public MainViewModel Model { get; }

    /// <summary>Kasadan çık (Ayrıl): pencere bunu kasa penceresine geri bildirir.</summary>
    public event EventHandler? LockRequested;

    public MainWindow() : this(null!, new AppSettings()) { }

    public MainWindow(PrivalixVault vault, AppSettings settings)
    {
        _settings = settings;
        // Must run before anything below uses the named controls (TitleBox, SearchBox, BodyBox,
        // Preview), directly or through callbacks.
        InitializeComponent();

        // Focus requests are queued with Dispatcher.UIThread.Post, so they run later on the UI
        // thread instead of inside the model's call.
        Model = new MainViewModel(vault, settings, new AvaloniaShell(this))
        {
            InsertAtCaret = InsertAtCaret,
            RequestTitleFocus = () => Dispatcher.UIThread.Post(() =>
            {
                TitleBox.Focus();
                TitleBox.SelectAll();
            }),
            RequestSearchFocus = () => Dispatcher.UIThread.Post(() =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            })
        };
        // Re-raises the model's lock request with this window as the sender.
        Model.LockRequested += (_, _) => LockRequested?.Invoke(this, EventArgs.Empty);
        DataContext = Model;
        // TrimEnd keeps a root with a trailing separator from giving an empty name: "/x/Notes/"
        // becomes "Notes".
        Title = "Privalix — " + Path.GetFileName(vault.Paths.Root.TrimEnd(Path.DirectorySeparatorChar));
        RestoreWindowState();

        // Boş zaman aşımı yalnızca gerçek işlem sayılır (not yazma, seçme, aratma).
        AddHandler(KeyDownEvent, (_, _) => Model.NoteActivity(), RoutingStrategies.Tunnel);
        // Tunnel routing lets the window see these events before child controls can mark them
        // handled.
        AddHandler(PointerPressedEvent, (_, _) => Model.NoteActivity(), RoutingStrategies.Tunnel);

        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Only Meta with no other modifier counts, so Cmd+, opens settings and Cmd+Shift+,
            // does not.
            if (e.KeyModifiers == KeyModifiers.Meta && e.KeySymbol == ",")
            {
                Model.OpenSettingsCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        Model.PropertyChanged += (_, e) =>
        {
            // RenderPreview returns early while the preview is hidden, so showing it again
            // triggers a render with the current source.
            if (e.PropertyName is nameof(MainViewModel.PreviewSource)
                or nameof(MainViewModel.IsPreviewVisible))
                RenderPreview();
        };
        // Image paths and link clicks in the preview are handled by helpers that receive this
        // window.
        Preview.Plugins = new MdAvPlugins
        {
            PathResolver = new AttachmentImageResolver(this),
            HyperlinkCommand = new PreviewLinkCommand(this)
        };
        // Renders once for the initial state, before any property change has fired.
        RenderPreview();

        // Klavye kısayolları için TextBox'ta preview tunnel ile de yakala.
        BodyBox.AddHandler(KeyDownEvent, BodyBox_KeyDown, RoutingStrategies.Tunnel);

        NativeMenu.SetMenu(this, BuildMacMenu());

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>Ana menü çubuğuna eşlik eden mac menü çubuğu (yalnız macOS'ta görünür).</summary>
    private NativeMenu BuildMacMenu()
    {
        var vm = Model;
        var root = new NativeMenu();
        root.Items.Add(Menu("Dosya",
            Item("Yeni not", vm.NewNoteCommand, "Cmd+N"),
            Item("Yeni defter…", vm.NewNotebookCommand),
            new NativeMenuItemSeparator(),
            Item("Ek ekle…", vm.AddAttachmentCommand),
            Item("Markdown dosyalarını içe aktar…", vm.ImportMarkdownFilesCommand),
            Item("Markdown klasörünü içe aktar…", vm.ImportMarkdownFolderCommand),
            Item("Dışa aktar…", vm.ExportPdfCommand, "Cmd+E"),
            Item("Notların klasörünü Finder'da göster", vm.OpenVaultFolderCommand),
            new NativeMenuItemSeparator(),
            Item("Kilitle", vm.LockCommand, "Cmd+L")));
        root.Items.Add(Menu("Not",
            Item("Sabitle / bırak", vm.TogglePinCommand),
            Item("Arşivle / geri al", vm.ToggleArchiveCommand),
            Item("Kopyasını oluştur", vm.DuplicateNoteCommand),
            Item("Geçmiş…", vm.ShowHistoryCommand, "Cmd+Shift+H"),
            new NativeMenuItemSeparator(),
            Item("Sil", vm.DeleteNoteCommand)));
        root.Items.Add(Menu("Görünüm",
            Item("Ara", vm.FocusSearchCommand, "Cmd+F"),
            Item("Önizleme", vm.TogglePreviewCommand, "Cmd+Shift+P"),
            Item("Açık / koyu tema", vm.ToggleThemeCommand),
            new NativeMenuItemSeparator(),
            Item("Şimdi eşitle", vm.SyncNowCommand)));
        return root;
    }

    /// <summary>
    /// A gesture is parsed only when one is given; the strings above use the "Cmd+Shift+H" form.
    /// </summary>
    internal static NativeMenuItem Item(string header, System.Windows.Input.ICommand command, string? gesture = null) =>
        new(header)
        {
            Command = command,
            Gesture = gesture == null ? null : KeyGesture.Parse(gesture)
        };

    internal static NativeMenuItem Menu(string header, params NativeMenuItemBase[] items)
    {
        var menu = new NativeMenu();
        foreach (var item in items)
            menu.Items.Add(item);
        return new NativeMenuItem(header) { Menu = menu };
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        var paths = e.DataTransfer.TryGetFiles()?
            .Select(f => f.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        if (paths == null || paths.Count == 0)
            return;

        var folders = paths.Where(Directory.Exists).ToList();
        var markdown = paths.Where(p => File.Exists(p) && MarkdownImporter.IsMarkdownFile(p)).ToList();
        // Except also removes duplicates. Whatever is neither an existing folder nor a Markdown
        // file, including paths that no longer exist, is treated as an attachment.
        var others = paths.Except(folders).Except(markdown).ToList();

        // The question is asked only when a note is open for editing; otherwise dropped Markdown
        // files are imported as new notes.
        if (markdown.Count > 0 && Model.IsEditorEnabled)
        {
            var answer = await Dialogs.ChooseAsync(this,
                $"{markdown.Count} Markdown dosyası bırakıldı.\n\n" +
                "Evet: yeni not olarak içe aktar\n" +
                "Hayır: açık nota ek olarak ekle",
                "Markdown dosyaları");
            // Cancel drops only the Markdown files; other files and folders are still processed.
            if (answer == ChoiceAnswer.Cancel)
                markdown.Clear();
            else if (answer == ChoiceAnswer.No)
            {
                others.AddRange(markdown);
                markdown.Clear();
            }
        }

        // Attachments are added first, then folders and Markdown files are imported together.
        if (others.Count > 0)
            await Model.AttachFilesAsync(others);
        if (folders.Count + markdown.Count > 0)
            await Model.ImportPathsAsync([.. folders, .. markdown]);
    }

    private void InsertAtCaret(string text)
    {
        var body = BodyBox.Text ?? "";
        // Clamped so a caret beyond the text cannot break Insert.
        var caret = Math.Clamp(BodyBox.CaretIndex, 0, body.Length);
        // Satır ortasındaysa önce yeni satıra geç, sonra satır sonu ekle ki blok (tablo, kod) yapışmasın.
        var insert = (caret > 0 && body[caret - 1] != '\n' ? Environment.NewLine : "")
            + text
            + Environment.NewLine;
        // Example: body "abc" with the caret at 3 becomes "abc" + newline + text + newline, and
        // the caret ends up after the final newline.
        Model.EditorBody = body.Insert(caret, insert);
        BodyBox.CaretIndex = caret + insert.Length;
    }

    private void RenderPreview()
    {
        if (!Model.IsPreviewVisible)
            return;
        // Avalonia'nın görsel işaretlemesi `[ ]`/`[x]` satırunu bozuyor; onay
        // kutularını önizlemede görünür glif olarak çiziyoruz, kaynak değişmez.
        Preview.Markdown = TaskBoxes().Replace(
            Model.PreviewSource ?? "",
            m => m.Groups[1].Value + (m.Groups[2].Value.Trim().Length > 0 ? "☑ " : "☐ "));
    }

    /// <summary>
    /// Group 1 keeps the indent and the "- " or "* " bullet, and group 2 is the box character. "  -
    /// [x] done" renders as "  - ☑ done". A space is the unchecked box.
    /// </summary>
    [GeneratedRegex(@"(?m)^(\s*[-*] )\[([ xX])\] ")]
    private static partial Regex TaskBoxes();

    // --- Biçimlendirme araç çubuğu / kısayollar -------------------------

    private void Format_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked control's string Tag names the format action, e.g. "bold" or "h1".
        if (sender is Control { Tag: string action })
            ApplyFormat(action);
    }

    private void BodyBox_KeyDown(object? sender, KeyEventArgs e)
    {
        var cmd = e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (cmd && e.Key == Key.B)
        {
            ApplyFormat("bold");
            e.Handled = true;
            return;
        }

        if (cmd && e.Key == Key.I)
        {
            ApplyFormat("italic");
            e.Handled = true;
            return;
        }

        // Panoda görsel varsa ek olarak kasaya al; değilse normal metin yapıştır.
        if (cmd && e.Key == Key.V && (e.KeyModifiers == KeyModifiers.Control || e.KeyModifiers == KeyModifiers.Meta))
        {
            // Marked handled before the async paste starts so the TextBox does not paste as well;
            // PasteAsync does the text paste itself when needed.
            e.Handled = true;
            _ = PasteAsync();
            return;
        }

        // Handled only when ContinueList changed the text; otherwise the TextBox inserts an
        // ordinary newline.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && ContinueList())
            e.Handled = true;
    }

    /// <summary>⌘/Ctrl+V: görsel panosunu kasaya al; metinde olduğu gibi davran.</summary>
    public async Task PasteAsync()
    {
        try
        {
            var clipboard = Clipboard;
            // Clipboard text wins. A bitmap is used only when there is no text, and it is stored
            // as an attachment named with the local time.
            if (clipboard != null &&
                string.IsNullOrEmpty(await clipboard.TryGetTextAsync()) &&
                await clipboard.TryGetBitmapAsync() is { } bitmap)
            {
                using var ms = new MemoryStream();
                using (bitmap) bitmap.Save(ms);
                Model.AttachImageBytes(ms.ToArray(), $"yapistirilan-{DateTime.Now:yyyyMMdd-HHmmss}.png");
                return;
            }
        }
        catch
        {
            // panoyu okuyamazsak metin kutusunun normal yapıştırmasına bırak
        }
        // Reached when there is no clipboard, when it holds text or no bitmap, or when reading it
        // threw.
        BodyBox.Paste();
    }

    /// <summary>**kalın**, *italik*, ~~üstü çiz~~, `kod`, başlık ve listeler.
    /// Satır önekleri seçili satırların hepsinde varsa kaldırılır, yoksa eklenir.</summary>
    public void ApplyFormat(string action)
    {
        var body = BodyBox.Text ?? "";
        // Selections can run backwards, so start and end are ordered first and then clamped to the
        // text.
        var start = Math.Min(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        var end = Math.Max(BodyBox.SelectionStart, BodyBox.SelectionEnd);
        start = Math.Clamp(start, 0, body.Length);
        end = Math.Clamp(end, 0, body.Length);

        var wrap = action switch
        {
            "bold" => "**",
            "italic" => "*",
            "strike" => "~~",
            "code" => "`",
            _ => null
        };
        if (wrap != null)
        {
            var selected = body.Substring(start, end - start);
            // Example: "a word b" with "word" selected and "bold" gives "a **word** b", and the
            // selection moves to 4..8 so the word stays selected. An empty selection gives "****"
            // with the caret between the pairs.
            Model.EditorBody = body.Substring(0, start) + wrap + selected + wrap + body.Substring(end);
            BodyBox.SelectionStart = start + wrap.Length;
            BodyBox.SelectionEnd = start + wrap.Length + selected.Length;
            BodyBox.Focus();
            return;
        }

        // An unknown action gives an empty prefix. Every line then "has" it, so the text comes
        // back unchanged.
        var prefix = action switch
        {
            "h1" => "# ",
            "h2" => "## ",
            "bullet" => "- ",
            "number" => "1. ",
            "task" => "- [ ] ",
            _ => ""
        };
        var lineStart = body.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        // If the body starts with '\n', searching from index 0 would return 0 and skip to the
        // second line; this override keeps the first line.
        if (start == 0)
            lineStart = 0;
        // The search starts at the selection end, so a newline right at end closes the last
        // selected line.
        var lineEnd = body.IndexOf('\n', end);
        if (lineEnd < 0)
            lineEnd = body.Length;
        var lines = body.Substring(lineStart, lineEnd - lineStart).Split('\n');
        // The toggle is all or nothing. With "bullet" on "- a" and "b", neither line is stripped
        // and both get a prefix: "- - a" and "- b".
        var allHave = lines.All(l => l.StartsWith(prefix, StringComparison.Ordinal));
        var block = string.Join('\n', lines.Select(l => allHave ? l.Substring(prefix.Length) : prefix + l));
        Model.EditorBody = body.Substring(0, lineStart) + block + body.Substring(lineEnd);
        BodyBox.CaretIndex = lineStart + block.Length;
        BodyBox.Focus();
    }

    /// <summary>Liste maddesinde Enter'a basılırsa yeni madde önekini otomatik yazar;
    /// önek dışında içerik kalmadıysa maddeyi kapatır.</summary>
    public bool ContinueList()
    {
        var body = BodyBox.Text ?? "";
        var caret = Math.Clamp(BodyBox.CaretIndex, 0, body.Length);
        var lineStart = caret == 0 ? 0 : body.LastIndexOf('\n', caret - 1) + 1;
        var line = body.Substring(lineStart, caret - lineStart);
        // Only the text from the line start up to the caret is matched. Group 1 is the indent,
        // group 2 the marker, group 3 the digits of a numbered item.
        var m = Regex.Match(line, @"^(\s*)(- \[[ xX]\] |- |\* |(\d+)\. )");
        if (!m.Success)
            return false;

        string prefix;
        // Ordered lists count up: "  3. " continues as "  4. ". A number too long for an int is
        // no list item, as in the text-only check for other lines.
        if (m.Groups[3].Success)
        {
            if (!int.TryParse(m.Groups[3].Value, out var number))
                return false;
            prefix = m.Groups[1].Value + (number + 1) + ". ";
        }
        else if (m.Groups[2].Value.StartsWith("- [", StringComparison.Ordinal))
            prefix = m.Groups[1].Value + "- [ ] ";
        else
            prefix = m.Groups[1].Value + m.Groups[2].Value;

        // The line is only a marker (an empty item), so the marker is deleted and the list ends
        // without a new line.
        if (line.Length == m.Length)
        {
            Model.EditorBody = body.Substring(0, lineStart) + body.Substring(caret);
            BodyBox.CaretIndex = lineStart;
            return true;
        }

        // Example: Enter after "3. milk" inserts "\n4. ". A plain "\n" is used here, not
        // Environment.NewLine.
        var insert = "\n" + prefix;
        Model.EditorBody = body.Substring(0, caret) + insert + body.Substring(caret);
        BodyBox.CaretIndex = caret + insert.Length;
        return true;
    }

    private void TagsBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // The key event is not marked handled, so the TextBox still sees Enter.
        if (e.Key == Key.Enter)
            Model.ApplyTagsCommand.Execute(null);
    }

    private void RestoreWindowState()
    {
        // Stored sizes are used only above 400×300, so zero or unset values keep the default size
        // from the layout.
        if (_settings.WindowWidth > 400)
            Width = _settings.WindowWidth;
        if (_settings.WindowHeight > 300)
            Height = _settings.WindowHeight;
        if (_settings.WindowMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>Pencere boyutunu ve büyütülmüş durumunu ayarlara yaz.</summary>
    private void SaveWindowState()
    {
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in the normal state, so a maximized window does not overwrite the
        // size to restore; the maximized flag is always stored.
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
    }

    /// <summary>Kilitlemeden önce pencere durumunu kaydeder ve modeli kapanışa hazırlar.</summary>
    public void PrepareForLock()
    {
        // Window geometry goes into the shared settings before the model is told to shut down.
        SaveWindowState();
        Model.PrepareForShutdown();
    }

    /// <summary>Pencere kapatılırken boyut ve durumu sakla.</summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Geometry is captured before the base closing logic runs.
        SaveWindowState();
        base.OnClosing(e);
    }
}
