/*
 * Shows the saved revisions of one note and previews the selected one. Restoring asks for
 * confirmation, then closes the window with DialogResult true and exposes the revision's title and
 * body through RestoredTitle and RestoredBody. The caller applies them to the note.
 */
using System.Windows;
using Privalix.App.Services;
using Privalix.Core.Model;
using Privalix.Core.Text;
using Privalix.Core.Vault;

namespace Privalix.App.Views;

public partial class HistoryWindow : Window
{
    /// <summary>
    /// Stays null unless a restore was confirmed, so callers should read it only when the dialog
    /// returned true.
    /// </summary>
    public string? RestoredBody { get; private set; }

    public string? RestoredTitle { get; private set; }

    /// <summary>
    /// Wraps a revision for list binding; When shows the save time in local time, formatted with
    /// the Turkish culture.
    /// </summary>
    private sealed record RevisionRow(NoteRevision Revision)
    {
        public string When => Revision.SavedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", TurkishText.TurkishCulture);

        public string Who => Revision.SavedBy;
    }

    public HistoryWindow(PrivalixVault vault, string noteId)
    {
        InitializeComponent();

        var rows = vault.Notes.GetRevisions(noteId).Select(r => new RevisionRow(r)).ToList();
        RevisionList.ItemsSource = rows;

        if (rows.Count == 0)
        {
            EmptyHint.Visibility = Visibility.Visible;
            PreviewTitle.Text = "";
            PreviewBody.Text = "";
        }
        else
        {
            // Selecting the first row raises Revision_Changed, which fills the preview and enables
            // restore. Which revision comes first depends on the order GetRevisions returns.
            RevisionList.SelectedIndex = 0;
        }
    }

    private void Revision_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Without a selection restore is disabled, so Restore_Click's own check is a second guard.
        if (RevisionList.SelectedItem is not RevisionRow row)
        {
            RestoreButton.IsEnabled = false;
            return;
        }

        PreviewTitle.Text = string.IsNullOrWhiteSpace(row.Revision.Title) ? "(başlıksız)" : row.Revision.Title;
        PreviewBody.Text = row.Revision.Body;
        RestoreButton.IsEnabled = true;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (RevisionList.SelectedItem is not RevisionRow row)
        {
            return;
        }

        if (!Dialogs.Confirm(this, "Notun şu anki içeriği bu eski sürümle değiştirilecek.\n\nMevcut içerik yine de geçmişe kaydedileceği için geri dönebilirsin. Devam edilsin mi?", "Onay"))
        {
            return;
        }

        RestoredTitle = row.Revision.Title;
        RestoredBody = row.Revision.Body;
        // Setting DialogResult closes a window opened with ShowDialog and makes ShowDialog return
        // true.
        DialogResult = true;
    }
}
