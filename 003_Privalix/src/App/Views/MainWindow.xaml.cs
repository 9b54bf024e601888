/*
 * Hosts the main editor window for an opened vault: it binds a MainViewModel to the WPF controls
 * and passes that model's lock requests on to whoever listens. The view model gets callbacks to
 * insert text at the caret, focus the title or search box and refresh the preview. A change to
 * PreviewSource refreshes the preview only after a 350 ms pause, through a timer, while a change
 * to IsPreviewVisible renders at once. The editor helpers edit BodyBox.Text by rebuilding the
 * whole string and then placing the caret or selection. Window size, maximized state and column
 * widths are read from AppSettings at construction and written back on lock or close, and the
 * _shuttingDown flag stops OnClosing from saving again after PrepareForLock.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Privalix.App.Controls;
using Privalix.App.Services;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Model;
using Privalix.Core.Text;
using Privalix.Core.Vault;
using Clipboard = System.Windows.Clipboard;
using TreeView = System.Windows.Controls.TreeView;

namespace Privalix.App.Views;

/// <summary>
/// Ana pencere: defterler, not listesi ve düzenleyici ile markdown araç
/// çubuğu. Önizleme, yazım durunca kısa bir gecikmeyle yenilenir.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor around a WpfShell for this window and set as DataContext, so every
    /// XAML binding resolves against it.
    /// </summary>
    private readonly MainViewModel _viewModel;
    private readonly AppSettings _settings;
    /// <summary>
    /// Each PreviewSource change restarts this timer, and its Tick stops it before rendering, so a
    /// burst of edits renders once, 350 ms after the last one.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _previewTimer;
    /// <summary>
    /// Set by PrepareForLock or by the first OnClosing call; while set, OnStateChanged raises no
    /// lock and OnClosing neither saves nor disposes.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Raised both for lock requests coming from the view model and for minimizing when
    /// LockOnMinimize is on.
    /// </summary>
    public event System.EventHandler? LockRequested;

    public MainWindow(PrivalixVault vault, AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();

        // Focus requests are queued with BeginInvoke rather than run inline, so focusing and
        // select-all happen in a later dispatcher work item.
        _viewModel = new MainViewModel(vault, settings, new WpfShell(this))
        {
            InsertAtCaret = InsertAtCaret,
            RequestTitleFocus = () => Dispatcher.BeginInvoke(new System.Action(() =>
            {
                TitleBox.Focus();
                TitleBox.SelectAll();
            })),
            RequestSearchFocus = () => Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            })),
        };
        _viewModel.RequestPreviewRefresh = RenderPreview;
        _viewModel.LockRequested += (_, _) =>
            LockRequested?.Invoke(this, System.EventArgs.Empty);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = _viewModel;

        // Interval only; the timer starts on the first PreviewSource change and never repeats,
        // because Tick stops it.
        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
        _previewTimer.Tick += (_, _) =>
        {
            _previewTimer.Stop();
            RenderPreview();
        };

        // Runs after InitializeComponent because it sets the widths of the named grid columns.
        RestoreWindowState();

        // TrimEnd removes a trailing separator so GetFileName yields the last folder name; a root
        // of "C:\Notes\Work\" gives "Work", not an empty string.
        Title = $"Privalix — {Path.GetFileName(vault.Paths.Root.TrimEnd(Path.DirectorySeparatorChar))}";
        // Renders the note shown at start once the window has loaded; later renders come from the
        // timer or from visibility changes.
        Loaded += (_, _) => RenderPreview();
        StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Marshalled through the dispatcher so a caller on any thread can set the bound StatusText;
    /// Func&lt;string&gt; fits because the assignment expression yields a string.
    /// </summary>
    public void NotifyUpdateReady(string version)
    {
        Dispatcher.BeginInvoke(new System.Func<string>(() =>
            _viewModel.StatusText =
                $"Güncelleme hazır (sürüm {version}) — uygulamayı kapatınca kurulacak."));
    }

    private void RestoreWindowState()
    {
        // A stored size of 400 or less (300 for height) is ignored and the XAML default kept;
        // larger ones are capped to the virtual screen, so 5000 wide on a 3840-wide desktop
        // becomes 3840.
        if (_settings.WindowWidth > 400)
        {
            Width = System.Math.Min(_settings.WindowWidth, SystemParameters.VirtualScreenWidth);
        }
        if (_settings.WindowHeight > 300)
        {
            Height = System.Math.Min(_settings.WindowHeight, SystemParameters.VirtualScreenHeight);
        }
        if (_settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
        // Widths outside the open ranges (120–500 for the sidebar, 200–700 for the list) are
        // ignored, so an unset 0 or an odd saved value leaves the XAML width.
        if (_settings.SidebarWidth is > 120 and < 500)
        {
            SidebarColumn.Width = new GridLength(_settings.SidebarWidth);
        }
        if (_settings.ListWidth is > 200 and < 700)
        {
            ListColumn.Width = new GridLength(_settings.ListWidth);
        }
    }

    private void SaveWindowState()
    {
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in Normal state, so closing while maximized or minimized keeps the
        // last normal size for the next start.
        if (WindowState == WindowState.Normal)
        {
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
        }
        _settings.SidebarWidth = SidebarColumn.ActualWidth;
        _settings.ListWidth = ListColumn.ActualWidth;
        _settings.Save();
    }

    private void OnStateChanged(object? sender, System.EventArgs e)
    {
        // The lock is queued rather than raised inside the StateChanged handler.
        if (WindowState == WindowState.Minimized && _settings.LockOnMinimize && !_shuttingDown)
        {
            // Simge durumuna inilince kilitle ve giriş ekranına dön.
            Dispatcher.BeginInvoke(new System.Action(() =>
                LockRequested?.Invoke(this, System.EventArgs.Empty)));
        }
    }

    /// <summary>
    /// Kilitlemeden önce pencere durumunu kaydeder ve görünüm modelini
    /// kapanışa hazırlar.
    /// </summary>
    public void PrepareForLock()
    {
        // Set first so a minimize during shutdown raises no lock and the following OnClosing skips
        // its own save and Dispose.
        _shuttingDown = true;
        SaveWindowState();
        _viewModel.PrepareForShutdown();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only reached on a close that did not go through PrepareForLock.
        if (!_shuttingDown)
        {
            _shuttingDown = true;
            SaveWindowState();
            _viewModel.Dispose();
        }
        base.OnClosing(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.PreviewSource))
        {
            // While the preview is hidden, source changes are dropped; showing it again renders
            // through the IsPreviewVisible branch below.
            if (!_viewModel.IsPreviewVisible)
            {
                return;
            }
            // Stop then Start restarts the full interval, so continued typing keeps postponing the
            // render.
            _previewTimer.Stop();
            _previewTimer.Start();
        }
        else if (e.PropertyName == nameof(MainViewModel.IsPreviewVisible))
        {
            RenderPreview();
        }
    }

    private void RenderPreview()
    {
        if (!_viewModel.IsPreviewVisible)
        {
            return;
        }
        // A fresh renderer per render picks up the current editor font size; attachments count as
        // pending when their record exists but no blob with that Sha256 is stored.
        var renderer = new MarkdownRenderer
        {
            BaseFontSize = _viewModel.EditorFontSize,
            // Yalnızca kasadaki görseller gösterilir.
            ImageResolver = ResolveAttachmentBytes,
            AttachmentClicked = _viewModel.OpenAttachmentById,
            AttachmentPending = id =>
                _viewModel.Vault.Attachments.Get(id) is { } a &&
                !_viewModel.Vault.Attachments.HasBlob(a.Sha256),
            LinkClicked = Dialogs.OpenUrl,
        };
        try
        {
            // Renders EditorBody as it is now; PreviewSource only serves as the trigger.
            PreviewBox.Document = renderer.Render(_viewModel.EditorBody);
        }
        catch (System.Exception e)
        {
            // Önizleme ikincil; asla düzenlemeyi patlatmasın. Sessizce boşa
            // düşmek yerine nedenini de söyle.
            PreviewBox.Document = new System.Windows.Documents.FlowDocument(
                new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run(
                        "Bu not önizlenemedi. Notun kendisi güvende — düzenlemeye " +
                        $"devam edebilirsin.\n\n{e.Message}"))
                { Foreground = System.Windows.Media.Brushes.IndianRed });
        }
    }

    /// <summary>Önizleme için görsel ekin içeriğini kasadan okur; okunamazsa null.</summary>
    private byte[] ResolveAttachmentBytes(string attachmentId)
    {
        try
        {
            var attachment = _viewModel.Vault.Attachments.Get(attachmentId);
            // Missing or non-image attachments, and any read exception below, give null.
            if (attachment == null || !attachment.IsImage)
            {
                return null!;
            }
            return _viewModel.Vault.Attachments.ReadContent(attachment);
        }
        catch
        {
            return null!;
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SearchText = "";
        SearchBox.Focus();
    }

    private void NoteListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The set is rebuilt from scratch on every change and takes in only NoteCard items, so it
        // always mirrors the current selection.
        _viewModel.MultiSelectedIds.Clear();
        foreach (var item in NoteListBox.SelectedItems)
        {
            if (item is NoteCard card)
            {
                _viewModel.MultiSelectedIds.Add(card.Id);
            }
        }
    }

    private void NotebookTree_SelectedItemChanged(
        object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is NotebookNode node)
        {
            _viewModel.SelectedNotebook = node;
        }
    }

    private void SortButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is opened before its items are added; each item is checked when it matches the
        // current SortMode and sets that mode on click.
        var menu = new ContextMenu { PlacementTarget = SortButton, IsOpen = true };
        void Item(string header, NoteSort sort)
        {
            var mi = new MenuItem { Header = header, IsCheckable = true,
                IsChecked = _viewModel.SortMode == sort };
            mi.Click += (_, _) => _viewModel.SortMode = sort;
            menu.Items.Add(mi);
        }
        Item("Son güncellenen üstte", NoteSort.PinnedThenUpdated);
        Item("En eski güncelleme üstte", NoteSort.UpdatedAsc);
        Item("Son oluşturulan üstte", NoteSort.CreatedDesc);
        Item("İlk oluşturulan üstte", NoteSort.CreatedAsc);
        Item("Başlığa göre (A→Z)", NoteSort.TitleAsc);
        Item("Başlığa göre (Z→A)", NoteSort.TitleDesc);
    }

    private void TagsBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // This handler runs before the LostFocus binding update, so the typed text is written
        // to EditorTags here first, as on Enter.
        TagsBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Applies the tags whenever the box loses focus, not only on Enter.
        _viewModel.ApplyTagsCommand.Execute(null);
    }

    private void TagsBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter: etiketleri uygula ve düzenleyiciye dön.
        TagsBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        _viewModel.ApplyTagsCommand.Execute(null);
        // Clearing focus and moving it to the body returns typing to the editor after the tags are
        // applied.
        Keyboard.ClearFocus();
        BodyBox.Focus();
    }

    private void Attachment_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's DataContext must be an Attachment; clicks on anything else are
        // ignored.
        if (sender is FrameworkElement { DataContext: Privalix.Core.Model.Attachment attachment })
        {
            _viewModel.OpenAttachmentCommand.Execute(attachment);
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        var isFileDrag = e.Data.GetDataPresent(DataFormats.FileDrop);
        // TextBox and RichTextBox refuse file drags and mark them handled, so file drags are
        // answered on the tunnelling pass, before the boxes see them. Other drags (text moved
        // between the boxes) go on to the boxes, and outside them are refused on the bubbling pass.
        if (!isFileDrag && e.RoutedEvent == PreviewDragOverEvent)
        {
            return;
        }
        // Copy is shown only for file drags while the editor is enabled; every other drag that
        // reaches here is refused and marked handled.
        e.Effects = isFileDrag && _viewModel.IsEditorEnabled
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        HandleDrop(e);
    }

    private void HandleDrop(DragEventArgs e)
    {
        if (!_viewModel.IsEditorEnabled)
        {
            return;
        }
        // Ignored unless the data holds a non-empty path array; File.Exists drops directories and
        // vanished paths.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        var files = paths.Where(File.Exists).ToList();
        if (files.Count == 0)
        {
            return;
        }
        _viewModel.AttachFiles(files);
        // Marked handled only when at least one file was attached.
        e.Handled = true;
    }

    private void BodyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // Only an image-only clipboard is pasted as an attachment; if text is present too, the
        // TextBox pastes the text as usual.
        if (ctrl && e.Key == Key.V && Clipboard.ContainsImage() && !Clipboard.ContainsText())
        {
            PasteClipboardImage();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.B) { ApplyFormat("bold"); e.Handled = true; }
        else if (ctrl && e.Key == Key.I) { ApplyFormat("italic"); e.Handled = true; }
        else if (ctrl && e.Key == Key.D) { ApplyFormat("date"); e.Handled = true; }
        else if (ctrl && e.Key == Key.S)
        {
            _viewModel.SaveCurrentNote();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                 && TryContinueList())
        {
            e.Handled = true;
        }
    }

    private void PasteClipboardImage()
    {
        if (Clipboard.GetImage() is not BitmapSource image)
        {
            return;
        }
        // The clipboard image is re-encoded as PNG and named with a local timestamp to the second.
        using var ms = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(ms);
        _viewModel.AttachImageBytes(ms.ToArray(), $"yapistirilan-{System.DateTime.Now:yyyyMMdd-HHmmss}.png");
    }

    /// <summary>
    /// Liste satırında Enter: satır `- `, `* `, `> `, `1. ` veya `- [ ] ` ile
    /// başlıyorsa bir sonraki satıra aynı madde başlangıcı eklenir. Boş madde
    /// satırında Enter öneki siler ve listeden çıkar.
    /// </summary>
    private bool TryContinueList()
    {
        // Only the text from the line start up to the caret is examined; text after the caret on
        // that line plays no part.
        var caret = BodyBox.CaretIndex;
        var text = BodyBox.Text;
        // Scanning back from caret-1 finds the newline that ends the previous line, so lineStart
        // is the first character of the caret's line; with no newline, LastIndexOf returns -1 and
        // lineStart is 0. A caret at 0 is on the first line even when the body starts with '\n'.
        int lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var line = text[lineStart..caret];
        var content = line.TrimStart();
        // The leading whitespace is kept for the next item: for "  - a", content is "- a" and
        // indent is two spaces.
        var indent = line[..^content.Length];

        string? prefix = null;
        // A checked task continues as an unchecked one.
        if (content.StartsWith("- [ ] ", System.StringComparison.Ordinal)
            || content.StartsWith("- [x] ", System.StringComparison.Ordinal))
        {
            prefix = "- [ ] ";
        }
        else if (content.StartsWith("- ", System.StringComparison.Ordinal))
        {
            prefix = "- ";
        }
        else if (content.StartsWith("* ", System.StringComparison.Ordinal))
        {
            prefix = "* ";
        }
        else if (content.StartsWith("> ", System.StringComparison.Ordinal))
        {
            prefix = "> ";
        }
        else
        {
            // Sıralı liste: "12. " (üstteki dalların tümü burada elenmiş olur).
            var dot = content.IndexOf(". ", System.StringComparison.Ordinal);
            if (dot > 0 && int.TryParse(content[..dot], out var n))
            {
                prefix = $"{n + 1}. ";
            }
        }
        if (prefix == null)
        {
            return false;
        }

        // Boş madde satırında Enter = listeyi bitir.
        var markerLength = char.IsDigit(prefix[0])
            ? content.IndexOf(". ", System.StringComparison.Ordinal) + 2
            : prefix.StartsWith("- [", System.StringComparison.Ordinal) ? 6 : prefix.Length;
        var body = content.Length - markerLength;
        // For a line that is only "- " before the caret, content length equals the marker length,
        // so the line's indent and marker are removed and the caret goes to the line start.
        if (content.Length <= markerLength || body <= 0)
        {
            // Satırdaki öneki sil; çift Enter ile çıkış.
            var cleaned = text[..lineStart] + text[caret..];
            BodyBox.Text = cleaned;
            BodyBox.CaretIndex = lineStart;
            return true;
        }

        // Environment.NewLine is used here, while line starts are found by '\n', which also ends a
        // "\r\n" pair.
        var insertion = System.Environment.NewLine + indent + prefix;
        BodyBox.Text = text[..caret] + insertion + text[caret..];
        BodyBox.CaretIndex = caret + insertion.Length;
        return true;
    }

    private void Format_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string action })
        {
            ApplyFormat(action);
        }
    }

    /// <summary>
    /// Araç çubuğu ve kısayollar için biçim uygular: satır içi biçimler seçimi
    /// (yoksa yer tutucuyu) sarar ve içini seçili bırakır; satır biçimleri
    /// seçili satırlara önek ekler ya da hepsinde varsa kaldırır.
    /// </summary>
    private void ApplyFormat(string action)
    {
        // Disabled editors are left untouched; an unknown action only focuses the body.
        if (!_viewModel.IsEditorEnabled)
        {
            return;
        }
        BodyBox.Focus();
        switch (action)
        {
            case "bold": Wrap("**", "**", "kalın metin"); break;
            case "italic": Wrap("*", "*", "eğik metin"); break;
            case "strike": Wrap("~~", "~~", "üstü çizili"); break;
            case "code": Wrap("`", "`", "kod"); break;
            case "h1": PrefixLine("# "); break;
            case "h2": PrefixLine("## "); break;
            case "bullet": PrefixLine("- "); break;
            case "number": PrefixLine("1. "); break;
            case "task": PrefixLine("- [ ] "); break;
            case "quote": PrefixLine("> "); break;
            case "rule": InsertBlock(System.Environment.NewLine + "---" + System.Environment.NewLine); break;
            // The selection becomes the link text, and a bare URL placeholder follows in the
            // suffix.
            case "link": Wrap("[", "](https://)", "bağlantı yazısı"); break;
            // Writes the date with Turkish month and day names, for example "5 Mart 2024 Salı".
            case "date": InsertAtCaret(System.DateTime.Now.ToString("d MMMM yyyy dddd", TurkishText.TurkishCulture)); break;
            case "table": InsertBlock(TableTemplate); break;
        }
    }

    private void Wrap(string prefix, string suffix, string placeholder)
    {
        // With "abc" selected at 5, bold gives "**abc**" and reselects "abc" at 7, so typing
        // replaces the inner text.
        var start = BodyBox.SelectionStart;
        var length = BodyBox.SelectionLength;
        var selected = length > 0 ? BodyBox.SelectedText : placeholder;
        var replacement = prefix + selected + suffix;
        BodyBox.Text = BodyBox.Text[..start] + replacement + BodyBox.Text[(start + length)..];
        BodyBox.SelectionStart = start + prefix.Length;
        BodyBox.SelectionLength = selected.Length;
    }

    private void PrefixLine(string marker)
    {
        var text = BodyBox.Text;
        var start = BodyBox.SelectionStart;
        var end = start + BodyBox.SelectionLength;
        // The region runs from the start of the first selected line to just before the newline
        // after the selection end, or to the text end.
        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        var lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0)
        {
            lineEnd = text.Length;
        }

        var region = text[lineStart..lineEnd].Split('\n');
        // Lines are compared against the marker without its trailing space, so "# " also counts
        // lines starting with "##" as prefixed.
        bool allPrefixed = region.All(l => l.TrimStart().StartsWith(marker.TrimEnd(),
            System.StringComparison.Ordinal));
        // Toggle: if every line already has the marker, it is removed from each; otherwise the
        // marker is added in front of each line.
        var transformed = string.Join('\n', region.Select(l => allPrefixed
            ? RemovePrefix(l, marker)
            : marker + l));
        BodyBox.Text = text[..lineStart] + transformed + text[lineEnd..];
        // The caret lands at the end of the rewritten region.
        BodyBox.CaretIndex = lineStart + transformed.Length;
    }

    /// <summary>
    /// Keeps the indent and drops the trimmed marker plus at most one following space, so "  -
    /// item" with "- " becomes "  item"; lines without the marker come back unchanged.
    /// </summary>
    private static string RemovePrefix(string line, string marker)
    {
        var content = line.TrimStart();
        var indent = line[..^content.Length];
        var trimmed = marker.TrimEnd();
        if (!content.StartsWith(trimmed, System.StringComparison.Ordinal))
        {
            return line;
        }
        var rest = content[trimmed.Length..];
        if (rest.StartsWith(' '))
        {
            rest = rest[1..];
        }
        return indent + rest;
    }

    private void InsertBlock(string block)
    {
        InsertAtCaret(block);
    }

    /// <summary>
    /// Metni imlecin olduğu yere, seçili metin varsa onun yerine yazar.
    /// </summary>
    private void InsertAtCaret(string text)
    {
        // Focuses the body first so insertion from view-model commands goes into the editor.
        if (!BodyBox.IsFocused)
        {
            BodyBox.Focus();
        }
        var start = BodyBox.SelectionStart;
        var length = BodyBox.SelectionLength;
        // Any selection is replaced and the caret is placed after the inserted text.
        BodyBox.Text = BodyBox.Text[..start] + text + BodyBox.Text[(start + length)..];
        BodyBox.CaretIndex = start + text.Length;
    }

    /// <summary>
    /// Passes input activity from the window to the view model's NoteActivity.
    /// </summary>
    private void Window_Activity(object sender, InputEventArgs e)
    {
        _viewModel.NoteActivity();
    }

    /// <summary>
    /// Starts with a newline so the table begins on its own line; it uses '\n' line breaks, unlike
    /// the rule block.
    /// </summary>
    private const string TableTemplate =
        "\n| Sütun 1 | Sütun 2 |\n|---|---|\n|  |  |\n";
}
