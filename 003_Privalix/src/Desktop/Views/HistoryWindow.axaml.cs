using Avalonia.Controls;
using Avalonia.Interactivity;
using Privalix.Client;
using Privalix.Core.Model;
using Privalix.Core.Text;
using Privalix.Core.Vault;

namespace Privalix.Desktop.Views;

/// <summary>
/// Not içeriği geçmişi. Seçilen sürüm okunur olarak gösterilir; geri yükleme onay ister. Yükleme
/// her zaman mevcut içeriği de sürüm olarak saklar — geri alınamayacak bir değişiklik yoktur.
/// </summary>
public partial class HistoryWindow : Window
{
    /// <summary>Onaylanarak geri yüklenmek üzere seçilen sürüm. Aksi hâlde null.</summary>
    public RestoredVersion? Restored { get; private set; }

    /// <summary>Designer için.</summary>
    public HistoryWindow()
    {
        InitializeComponent();
    }

    /// <param name="vault">Çözülmüş kasa (salt okunur erişim yeterli).</param>
    /// <param name="noteId">Notun benzersiz kimliği.</param>
    public HistoryWindow(PrivalixVault vault, string noteId)
    {
        InitializeComponent();

        IReadOnlyList<RevisionRow> rows =
            vault.Notes.GetRevisions(noteId).Select(r => new RevisionRow(r)).ToList();

        RevisionList.ItemsSource = rows;

        // With no versions the list stays empty and the hint shows; restore stays disabled as set
        // in the markup.
        if (rows.Count == 0)
        {
            EmptyHint.IsVisible = true;
        }
        else
        {
            // Selecting the first row raises Revision_Changed, so the newest-listed version is
            // previewed and restore is enabled without a click.
            RevisionList.SelectedIndex = 0;
        }
    }

    /// <param name="sender">Liste.</param>
    /// <param name="e">Olay verisi.</param>
    private void Revision_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared or null selection disables restore, so Restore_Click never acts on a stale
        // row.
        if (RevisionList.SelectedItem is not RevisionRow row)
        {
            RestoreButton.IsEnabled = false;
            return;
        }

        // A blank or whitespace title shows a placeholder in the preview only; the version keeps
        // its real title.
        PreviewTitle.Text = string.IsNullOrWhiteSpace(row.Revision.Title) ? "(başlıksız)" : row.Revision.Title;
        PreviewBody.Text = row.Revision.Body;
        RestoreButton.IsEnabled = true;
    }

    /// <param name="sender">Düğme.</param>
    /// <param name="e">Olay verisi.</param>
    private async void Restore_Click(object? sender, RoutedEventArgs e)
    {
        if (RevisionList.SelectedItem is not RevisionRow row)
        {
            return;
        }

        // The window stays open while awaiting; Restored is set only after confirmation, so
        // cancelling leaves it null and the owner restores nothing.
        bool confirmed = await Dialogs.ConfirmAsync(
            this,
            "Notun şu anki içeriği bu eski sürümle değiştirilecek.\n\n" +
            "Mevcut içerik yine de geçmişe kaydedileceği için geri dönebilirsin. Devam edilsin mi?",
            "Onay");

        if (!confirmed)
        {
            return;
        }

        // Only body and title are returned; the caller does the save that keeps the current
        // content in history.
        Restored = new RestoredVersion(row.Revision.Body, row.Revision.Title);
        Close();
    }

    /// <param name="sender">Düğme.</param>
    /// <param name="e">Olay verisi.</param>
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>Liste satırı; tarih yerel saatte gösterilir.</summary>
    /// <param name="Revision">Sürüm.</param>
    public sealed record RevisionRow(NoteRevision Revision)
    {
        /// <summary>Ekranda gösterilecek zaman damgası.</summary>
        public string When => Revision.SavedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", TurkishText.TurkishCulture);

        /// <summary>Sürümü kaydeden makine.</summary>
        public string Who => Revision.SavedBy;
    }
}
