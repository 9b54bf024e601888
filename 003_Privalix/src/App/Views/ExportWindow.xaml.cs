/*
 * Lets the user export notes from the vault as a PDF, as a zip archive, or as a backup of the
 * whole vault. The constructor keeps the caller's selected and visible note ids and sets up the
 * scope radio buttons. The first summary, format panels and output path are filled in on Loaded.
 * After that, every scope or format change refreshes the summary and rewrites the suggested output
 * path. ResolveNoteIds turns the chosen scope into note ids for the PDF and archive exports; the
 * backup ignores scope. Export_Click picks an exporter by format, shows the result and remembers
 * the output path for Reveal.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Privalix.App.Services;
using Privalix.Core.Attachments;
using Privalix.Core.Export;
using Privalix.Core.Model;
using Privalix.Core.Vault;
using Microsoft.Win32;

namespace Privalix.App.Views;

public partial class ExportWindow : Window
{
    private readonly PrivalixVault _vault;
    /// <summary>
    /// The caller's selected note ids; the count decides whether the current-note scope can be
    /// picked and how it is labelled.
    /// </summary>
    private readonly IReadOnlyList<string> _currentSelection;
    private readonly IReadOnlyList<string> _visibleNotes;
    /// <summary>
    /// Set only after a successful export; until then it stays null and Reveal_Click does nothing.
    /// </summary>
    private string? _lastOutput;

    public ExportWindow(PrivalixVault vault, IReadOnlyList<string> currentSelection, IReadOnlyList<string> visibleNotes)
    {
        _vault = vault;
        _currentSelection = currentSelection;
        _visibleNotes = visibleNotes;
        InitializeComponent();

        ScopeCurrent.IsEnabled = currentSelection.Count > 0;
        ScopeCurrent.Content = currentSelection.Count > 1
            ? $"Seçili {currentSelection.Count} not"
            : "Şu an açık olan not";
        ScopeVisible.Content = $"Listede görünen notlar ({visibleNotes.Count})";
        ScopeVisible.IsEnabled = visibleNotes.Count > 0;

        // With an empty selection nothing is preselected here, so the XAML default stays in
        // effect.
        if (currentSelection.Count > 0)
        {
            ScopeCurrent.IsChecked = true;
        }

        // Initial setup waits for Loaded because both change handlers return early until IsLoaded,
        // so check events raised while the XAML loads are ignored; this then runs once against the
        // final state.
        Loaded += (_, _) =>
        {
            UpdateScopeSummary();
            UpdateFormatUi();
            SuggestOutputPath();
        };
    }

    /// <summary>
    /// The first checked scope wins; if none is checked, active notes are returned, so the result
    /// is never null. For the current and visible scopes, the caller's own list is returned.
    /// </summary>
    private IReadOnlyList<string> ResolveNoteIds()
    {
        if (ScopeCurrent.IsChecked == true)
        {
            return _currentSelection;
        }

        if (ScopeVisible.IsChecked == true)
        {
            return _visibleNotes;
        }

        if (ScopeEverything.IsChecked == true)
        {
            // "Everything" means active notes, then archived ones, then trashed ones, in that order.
            var everything = _vault.Notes.AllNoteIds(NoteScope.Active)
                .Concat(_vault.Notes.AllNoteIds(NoteScope.Archived))
                .Concat(_vault.Notes.AllNoteIds(NoteScope.Trash))
                .ToArray();
            return everything;
        }

        return _vault.Notes.AllNoteIds(NoteScope.Active);
    }

    private void Scope_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        UpdateScopeSummary();
        SuggestOutputPath();
    }

    private void UpdateScopeSummary()
    {
        // In the note formats the text depends on the resolved count: 0 says nothing matches, 1
        // uses the singular wording, and anything larger inserts the number.
        var count = IsFullVaultFormat() ? _vault.GetStatistics().ActiveNotes : ResolveNoteIds().Count;
        ScopeSummary.Text = IsFullVaultFormat()
            ? "Şifreli yedek her zaman tüm veritabanını kapsar; yukarıdaki seçim bu biçimde kullanılmaz."
            : count switch
            {
                0 => "Seçime uyan not yok.",
                1 => "1 not aktarılacak.",
                _ => $"{count} not aktarılacak."
            };
    }

    private bool IsFullVaultFormat()
    {
        return FormatBackup.IsChecked == true;
    }

    private void Format_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded)
        {
            return;
        }

        UpdateFormatUi();
        UpdateScopeSummary();
        SuggestOutputPath();
    }

    private void UpdateFormatUi()
    {
        PdfOptions.Visibility = FormatPdf.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ArchiveOptions.Visibility = FormatArchive.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        BackupOptions.Visibility = FormatBackup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // The backup format disables every scope choice. The current and visible choices also need
        // a non-empty list, so switching back from backup does not enable an empty scope.
        var noteScopeFormat = !IsFullVaultFormat();
        ScopeCurrent.IsEnabled = noteScopeFormat && _currentSelection.Count > 0;
        ScopeVisible.IsEnabled = noteScopeFormat && _visibleNotes.Count > 0;
        ScopeActive.IsEnabled = noteScopeFormat;
        ScopeEverything.IsEnabled = noteScopeFormat;

        // The backup hint is the fallback whenever neither PDF nor archive is checked.
        FormatHint.Text =
            FormatPdf.IsChecked == true ? "Notlar biçimlendirilmiş olarak yazdırılır; görseller gömülür, diğer ekler liste olarak görünür." :
            FormatArchive.IsChecked == true ? "Her not ayrı .md dosyası olur; notlar.json tüm veriyi makine okunur biçimde taşır." :
            "Veritabanının şifreli birebir kopyası. Yeni bir bilgisayarda \"geri yükle\" ile açılır.";
    }

    private void SuggestOutputPath()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The stamp has minute resolution, so two exports in the same minute get the same
        // suggested name.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmm");

        var name = FormatPdf.IsChecked == true ? $"Privalix-{stamp}.pdf" :
            FormatArchive.IsChecked == true ? $"Privalix-arsiv-{stamp}.zip" :
            $"Privalix-yedek-{stamp}.divitbak";

        // A PDF of exactly one current note is named after its title. For example, the title "a/b"
        // has its invalid '/' replaced and becomes "a-b.pdf". The name is cut to 60 characters
        // before trimming.
        if (FormatPdf.IsChecked == true && ScopeCurrent.IsChecked == true && _currentSelection.Count == 1)
        {
            var note = _vault.Notes.Get(_currentSelection[0]);
            if (note is not null && !string.IsNullOrWhiteSpace(note.Title))
            {
                var safe = note.Title;
                foreach (var invalid in Path.GetInvalidFileNameChars())
                {
                    safe = safe.Replace(invalid, '-');
                }

                if (safe.Length > 60) safe = safe[..60];
                name = safe.Trim() + ".pdf";
                // This overwrites any document title the user typed each time a path is suggested
                // under this condition.
                TitleBox.Text = note.Title;
            }
        }

        // Whatever the user typed or browsed to is replaced on every scope or format change.
        OutputBox.Text = Path.Combine(documents, name);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var filter = FormatPdf.IsChecked == true ? "PDF dosyası|*.pdf" :
            FormatArchive.IsChecked == true ? "ZIP arşivi|*.zip" :
            "Privalix yedeği|*.divitbak";

        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = Path.GetFileName(OutputBox.Text)
        };

        var directory = Path.GetDirectoryName(OutputBox.Text);
        // The dialog starts in the current folder only when that folder exists; otherwise it uses
        // its own default.
        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
        {
            dialog.InitialDirectory = directory;
        }

        if (dialog.ShowDialog(this) == true)
        {
            OutputBox.Text = dialog.FileName;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var output = OutputBox.Text.Trim();
        if (output.Length == 0)
        {
            Dialogs.Error(this, "Çıktı dosyası belirt.", "Privalix");
            return;
        }

        // The button is disabled and a wait cursor is shown for the whole export; finally restores
        // both even when the export throws.
        ExportButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;

        try
        {
            // Backup is checked first, then archive; anything else is exported as PDF.
            var summary = FormatBackup.IsChecked == true ? ExportBackup(output) :
                FormatArchive.IsChecked == true ? ExportArchive(output) :
                ExportPdf(output);

            _lastOutput = summary.OutputPath;
            ResultText.Text = $"Tamamlandı: {summary.NoteCount} not · {MimeTypes.HumanSize(summary.BytesWritten)}\n{summary.OutputPath}";
            ResultText.Visibility = Visibility.Visible;
            RevealButton.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Any failure is reported here, including the empty-selection error thrown by the
            // exporters; the previous result text is left as it was.
            Dialogs.Error(this, "Dışa aktarma başarısız:\n\n" + ex.Message, "Privalix");
        }
        finally
        {
            Mouse.OverrideCursor = null;
            ExportButton.IsEnabled = true;
        }
    }

    private ExportSummary ExportPdf(string output)
    {
        var noteIds = ResolveNoteIds();
        // An empty scope throws instead of writing an empty file; Export_Click shows the message.
        if (noteIds.Count == 0)
        {
            throw new InvalidOperationException("Seçime uyan not yok.");
        }

        var options = new PdfExportOptions
        {
            DocumentTitle = string.IsNullOrWhiteSpace(TitleBox.Text) ? "Notlarım" : TitleBox.Text.Trim(),
            Subtitle = noteIds.Count > 1 ? _vault.Paths.Root : null,
            IncludeCoverPage = OptCover.IsChecked == true,
            IncludeTableOfContents = OptToc.IsChecked == true,
            IncludeMetadata = OptMeta.IsChecked == true,
            IncludeAttachmentList = OptAttachList.IsChecked == true,
            EmbedImages = OptImages.IsChecked == true,
            StartEachNoteOnNewPage = OptPageBreak.IsChecked == true,
            Paper = PaperBox.SelectedIndex == 1 ? PdfPaper.A5 : PdfPaper.A4
        };

        var items = _vault.BuildExportItems(noteIds);
        return new PdfExporter(_vault.Attachments).Export(items, options, EnsureExtension(output, ".pdf"));
    }

    private ExportSummary ExportArchive(string output)
    {
        var noteIds = ResolveNoteIds();
        if (noteIds.Count == 0)
        {
            throw new InvalidOperationException("Seçime uyan not yok.");
        }

        var items = _vault.BuildExportItems(noteIds);
        return new ArchiveExporter(_vault.Attachments).ExportToZip(items, EnsureExtension(output, ".zip"), OptArchiveAttachments.IsChecked == true);
    }

    private ExportSummary ExportBackup(string output)
    {
        // The backup ignores the scope and takes two flags: whether to include attachments and
        // whether to include keys.
        return _vault.Backups.Create(EnsureExtension(output, ".divitbak"), OptBackupAttachments.IsChecked == true, OptBackupKeys.IsChecked == true);
    }

    private static string EnsureExtension(string path, string extension)
    {
        // The check ignores case, so "x.PDF" is kept as it is, while "x.txt" becomes "x.txt.pdf".
        return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? path : path + extension;
    }

    private void Reveal_Click(object sender, RoutedEventArgs e)
    {
        if (_lastOutput is not null)
        {
            Dialogs.RevealInExplorer(_lastOutput);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
