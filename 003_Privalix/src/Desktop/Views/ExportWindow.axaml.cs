/*
 * Collects a set of note ids and an output format from radio buttons, asks the user for a save
 * path, then runs a vault backup, a ZIP export or a PDF export on a background thread. The
 * constructor fills in the scope labels from the lists the caller passes in, and ResolveNoteIds
 * turns the checked scope into ids when the export starts. After a successful run, the output path
 * is kept so the reveal button can show the file.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Privalix.Core.Attachments;
using Privalix.Core.Export;
using Privalix.Core.Model;
using Privalix.Core.Vault;
using Privalix.Desktop.Services;

namespace Privalix.Desktop.Views;

/// <summary>Export dialog: which notes to export, and in which format.</summary>
public partial class ExportWindow : Window
{
    private readonly PrivalixVault _vault;
    /// <summary>
    /// Ids of the caller's current selection, used for the "current" scope; they are read only,
    /// never changed here.
    /// </summary>
    private readonly IReadOnlyList<string> _current;
    private readonly IReadOnlyList<string> _visible;
    private string? _lastOutput;

    /// <summary>
    /// Supplies empty id lists so the scope fields are never null, even when no vault is given.
    /// </summary>
    public ExportWindow()
    {
        _vault = null!;
        _current = _visible = System.Array.Empty<string>();
        InitializeComponent();
    }

    public ExportWindow(PrivalixVault vault, IReadOnlyList<string> currentSelection,
        IReadOnlyList<string> visibleNotes)
    {
        _vault = vault;
        _current = currentSelection;
        _visible = visibleNotes;
        InitializeComponent();

        // The current-note option makes no sense when nothing is selected.
        ScopeCurrent.IsEnabled = currentSelection.Count > 0;
        // The label counts notes only when more than one is selected; a single note gets the fixed
        // "open note" wording.
        ScopeCurrent.Content = currentSelection.Count > 1
            ? $"Seçili {currentSelection.Count} not"
            : "Şu an açık olan not";
        ScopeVisible.Content = $"Listede görünen notlar ({visibleNotes.Count})";
        ScopeVisible.IsEnabled = visibleNotes.Count > 0;

        if (currentSelection.Count > 0) ScopeCurrent.IsChecked = true;
    }

    private IReadOnlyList<string> ResolveNoteIds()
    {
        if (ScopeCurrent.IsChecked == true) return _current;
        if (ScopeVisible.IsChecked == true) return _visible;
        if (ScopeEverything.IsChecked == true)
        {
            var all = new List<string>();
            all.AddRange(_vault.Notes.AllNoteIds(NoteScope.Active));
            all.AddRange(_vault.Notes.AllNoteIds(NoteScope.Archived));
            // "Everything" adds the archive to the active notes, so the list holds active ids
            // first, then archived ids.
            return all;
        }
        // Fallback when no scope button is checked: active notes only, without the archive.
        return _vault.Notes.AllNoteIds(NoteScope.Active);
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        var now = System.DateTime.Now;

        // Every format produces a different file; name is chosen accordingly.
        var (suffix, ext) = FormatBackup.IsChecked == true ? ("Privalix-yedek-" + now.ToString("yyyy-MM-dd") + ".divitbak", ".divitbak")
            : FormatArchive.IsChecked == true ? ("Privalix-notlar-" + now.ToString("yyyy-MM-dd") + ".zip", ".zip")
            : ("Privalix-notlar-" + now.ToString("yyyy-MM-dd") + ".pdf", ".pdf");

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Dışa aktar",
            SuggestedFileName = suffix,
            DefaultExtension = ext.TrimStart('.'),
            ShowOverwritePrompt = true,
        });
        var output = file?.TryGetLocalPath();
        if (output == null) return;
        // The picker may return a path without the extension, so it is appended, e.g. "notlar"
        // becomes "notlar.pdf". The check ignores case, so "Notlar.PDF" is kept as it is.
        if (!output.EndsWith(ext, System.StringComparison.OrdinalIgnoreCase)) output += ext;

        // Disabling the button stops a second export from starting while this one runs; the
        // finally block turns it back on, even after a failure.
        ExportButton.IsEnabled = false;
        try
        {
            // Control state is read here on the UI thread, and only the plain values go into the
            // background task.
            var ids = ResolveNoteIds();
            var withAttachments = IncludeAttachments.IsChecked == true;
            var backup = FormatBackup.IsChecked == true;
            var archive = FormatArchive.IsChecked == true;

            // A backup covers the whole vault and ignores the ids, so an empty selection only
            // blocks ZIP and PDF.
            if (!backup && ids.Count == 0) throw new System.InvalidOperationException("Seçime uyan not yok.");

            var summary = await System.Threading.Tasks.Task.Run<ExportSummary>(() =>
            {
                // The backup path also marks the vault as backed up, which the other two formats
                // do not.
                if (backup) return _vault.Backups.Create(output, includeAttachments: withAttachments, markVaultBackedUp: true);
                if (archive) return new ArchiveExporter(_vault.Attachments)
                    .ExportToZip(_vault.BuildExportItems(ids), output, withAttachments);
                var exporter = new PdfExporter(_vault.Attachments);
                return exporter.Export(_vault.BuildExportItems(ids),
                    new PdfExportOptions
                    {
                        DocumentTitle = "Notlarım",
                        IncludeAttachmentList = withAttachments,
                        EmbedImages = withAttachments
                    }, output);
            });
            // The path comes from the exporter's summary rather than from the picked path.
            _lastOutput = summary.OutputPath;
            ResultText.Text = $"Tamamlandı: {summary.NoteCount} not · {MimeTypes.HumanSize(summary.BytesWritten)}";
            ResultText.IsVisible = true;
            RevealButton.IsVisible = true;
        }
        catch (System.Exception ex)
        {
            // Any failure, including the empty-selection exception above, ends up in this error
            // dialog and does not close the window.
            await Dialogs.ErrorAsync(this, "Dışa aktarma başarısız:\n\n" + ex.Message, "Privalix");
        }
        finally
        {
            ExportButton.IsEnabled = true;
        }
    }

    private void Reveal_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing until an export has succeeded at least once in this window.
        if (_lastOutput != null) AvaloniaShell.Reveal(_lastOutput);
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
