/*
 * Tests single client rules. They cover how AppSettings normalises the sync address and decides
 * CloudActive, how TempFileVault flags risky kinds and names its copies, and how MainViewModel and
 * SyncScheduler behave when the vault changes underneath them. Conflicts are staged by writing
 * through OpenOtherSession, a second PrivalixVault on the same folder. The kit's manual autosave
 * or refresh timer is then fired so the model meets the change.
 */
using Privalix.Client;
using Privalix.Client.Contracts;
using Privalix.Client.ViewModels;
using Privalix.Core.Data;
using Privalix.Core.Import;
using Privalix.Core.Model;
using Privalix.Core.Vault;

namespace Privalix.Tests.Client;

public class ClientRuleTests
{
    [Fact]
    public void Sync_server_address_is_trimmed_and_a_blank_one_is_the_cloud()
    {
        // NormaliseSyncServer trims the spaces and the trailing slash and returns true only when
        // it changed the value, so a second call on the clean address returns false.
        var settings = new AppSettings { SyncServerUrl = " http://127.0.0.1:5000/ " };
        Assert.True(settings.NormaliseSyncServer());
        Assert.Equal("http://127.0.0.1:5000", settings.SyncServerUrl);
        Assert.False(settings.NormaliseSyncServer());

        // A blank address is replaced by CloudServerUrl, which also counts as a change.
        settings.SyncServerUrl = "";
        Assert.True(settings.NormaliseSyncServer());
        Assert.Equal(AppSettings.CloudServerUrl, settings.SyncServerUrl);

        // CloudActive needs both CloudJoin.TurnOn and a non-blank address: whitespace alone turns
        // it off again.
        Assert.False(settings.CloudActive);
        CloudJoin.TurnOn(settings);
        Assert.True(settings.CloudActive);
        settings.SyncServerUrl = " ";
        Assert.False(settings.CloudActive);
    }

    /// <summary>
    /// The check ignores letter case: the upper-case .PS1 extension is still risky.
    /// </summary>
    [Theory]
    [InlineData("Betik.PS1", true)]
    [InlineData("rapor.pdf", false)]
    public void Risky_kinds_are_the_executable_ones(string fileName, bool risky) =>
        Assert.Equal(risky, TempFileVault.IsRisky(fileName));

    [Fact]
    public void Temporary_copies_keep_their_names_apart_and_are_cleared()
    {
        // Both writes keep the bare name not.txt, with the ../ part dropped, yet get different
        // full paths, so the second does not overwrite the first. Clear then deletes both files.
        using var vault = new TempFileVault();
        string first = vault.Write("not.txt", "bir"u8.ToArray());
        string second = vault.Write("../not.txt", "iki"u8.ToArray());
        Assert.NotEqual(first, second);
        Assert.Equal(("not.txt", "not.txt"), (Path.GetFileName(first), Path.GetFileName(second)));
        Assert.Equal("bir", File.ReadAllText(first));
        vault.Clear();
        Assert.False(File.Exists(first) || File.Exists(second));
    }

    /// <summary>
    /// Another session deletes the note for good while it is open here. The next autosave finds it
    /// gone and reports that on the status line. It clears the dirty flag instead of keeping an
    /// edit with nowhere to go, and the list reloads empty.
    /// </summary>
    [Fact]
    public void A_save_of_a_note_deleted_elsewhere_reports_it_and_drops_the_edit()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Gidecek", "");
        kit.Model.SelectedNote = kit.Model.Notes.Single();
        using (PrivalixVault other = kit.OpenOtherSession())
            other.Notes.DeleteForever([note.Id]);

        kit.Model.EditorBody = "boşuna";
        kit.Shell.AutoSaveTimer.Tick();

        Assert.StartsWith("Not bulunamadı", kit.Model.StatusText);
        Assert.False(kit.Model.IsDirty);
        Assert.Empty(kit.Model.Notes);
    }

    /// <summary>
    /// After the other session saves a newer body, a refresh tick only warns and keeps the local
    /// text. Answering Cancel to the save conflict writes nothing and leaves the edit dirty.
    /// Renaming the tag and deleting the notebook and tag keep the body and dirty flag, while
    /// EditorTags follows the tag changes. Only a later Yes stores the edit, in the note
    /// SelectedNote then points at.
    /// </summary>
    [Fact]
    public async Task A_cancelled_conflict_keeps_the_edit_unsaved_through_tag_and_notebook_changes()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(kit.Vault.Notebooks.Create("Okul").Id, "Ortak", "ilk");
        kit.Vault.Notes.SetTags(note.Id, ["ev"]);
        kit.Model.SelectedNote = kit.Model.Notes.Single();
        using (PrivalixVault other = kit.OpenOtherSession())
        {
            Note theirs = other.Notes.Get(note.Id)!;
            theirs.Body = "onların";
            other.Notes.Save(theirs);
        }

        kit.Model.EditorBody = "benim";
        kit.Shell.RefreshTimer.Tick();
        Assert.True(kit.Model.HasWarning);
        Assert.Equal("benim", kit.Model.EditorBody);

        kit.Shell.Choice = ChoiceAnswer.Cancel;
        kit.Shell.AutoSaveTimer.Tick();
        Assert.True(kit.Model.IsDirty);
        Assert.Equal("benim", kit.Model.EditorBody);
        Assert.Equal("onların", kit.Vault.Notes.Get(note.Id)!.Body);
        // Still one note id: Cancel made no copy.
        Assert.Single(kit.Vault.Notes.AllNoteIds());

        kit.Shell.TextAnswers.Enqueue("yuva");
        await kit.Model.RenameTagCommand.ExecuteAsync(kit.Model.Tags.Single());
        Assert.Equal(("benim", true, "yuva"), (kit.Model.EditorBody, kit.Model.IsDirty, kit.Model.EditorTags));
        await kit.Model.DeleteNotebookCommand.ExecuteAsync(kit.Model.NotebookTree.Single());
        await kit.Model.DeleteTagCommand.ExecuteAsync(kit.Model.Tags.Single());
        Assert.Equal(("benim", true, ""), (kit.Model.EditorBody, kit.Model.IsDirty, kit.Model.EditorTags));
        Assert.Equal("onların", kit.Vault.Notes.Get(note.Id)!.Body);

        kit.Shell.Choice = ChoiceAnswer.Yes;
        kit.Model.EditorBody = "benim, kopyada";
        kit.Shell.AutoSaveTimer.Tick();
        Assert.Equal("benim, kopyada", kit.Vault.Notes.Get(kit.Model.SelectedNote!.Id)!.Body);
    }

    /// <summary>
    /// Pinning writes the note from this session. The refresh tick must recognise that write as its
    /// own, so there is no warning and the typing status stays. The autosave then stores the new
    /// body and keeps the pin.
    /// </summary>
    [Fact]
    public void An_own_write_is_not_taken_for_another_computers_and_the_open_note_goes_on_saving()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Plan", "gövde");
        kit.Model.SelectedNote = kit.Model.Notes.Single();
        kit.Model.TogglePinCommand.Execute(null);

        kit.Model.EditorBody = "gövde ve devamı";
        kit.Shell.RefreshTimer.Tick();
        Assert.False(kit.Model.HasWarning);
        Assert.Equal("Yazılıyor…", kit.Model.StatusText);

        kit.Shell.AutoSaveTimer.Tick();
        Note stored = kit.Vault.Notes.Get(note.Id)!;
        Assert.Equal(("gövde ve devamı", true), (stored.Body, stored.IsPinned));
    }

    /// <summary>
    /// No timer fires here: changing SelectedNote saves the first note's pending title into its
    /// list card before the second note is loaded into the editor.
    /// </summary>
    [Fact]
    public void Opening_another_note_before_the_autosave_saves_the_first_into_its_own_card()
    {
        using var kit = new ClientKit();
        Note first = kit.Vault.Notes.Create(null, "Birinci", "");
        Note second = kit.Vault.Notes.Create(null, "İkinci", "");
        kit.Model.SelectedNote = kit.Model.Notes.Single(n => n.Id == first.Id);
        kit.Model.EditorTitle = "Birinci, düzeltildi";

        kit.Model.SelectedNote = kit.Model.Notes.Single(n => n.Id == second.Id);

        Assert.Equal("Birinci, düzeltildi", kit.Model.Notes.Single(n => n.Id == first.Id).Title);
        Assert.Equal("İkinci", kit.Model.Notes.Single(n => n.Id == second.Id).Title);
        Assert.Equal("İkinci", kit.Model.EditorTitle);
    }

    /// <summary>
    /// The settings change before Model is first read, so the model is built with them. The
    /// 1-second refresh becomes a 5-second interval, and the unknown sort name falls back to
    /// PinnedThenUpdated.
    /// </summary>
    [Fact]
    public void The_refresh_poll_is_clamped_and_a_bad_sort_name_falls_back()
    {
        using var kit = new ClientKit();
        kit.Settings.RefreshSeconds = 1;
        kit.Settings.NoteSort = "Yok";
        Assert.Equal(NoteSort.PinnedThenUpdated, kit.Model.SortMode);
        Assert.Equal(TimeSpan.FromSeconds(5), kit.Shell.RefreshTimer.Interval);
    }

    /// <summary>
    /// RunAsync does nothing while SyncEnabled is false. Port 1 on loopback gives an unreachable
    /// server: one status message, and LastSyncUtc stays null. After Dispose, a run emits nothing
    /// more.
    /// </summary>
    [Fact]
    public async Task A_sync_pass_runs_only_while_sync_is_on_and_a_failed_one_keeps_the_last_time()
    {
        using var kit = new ClientKit();
        var sync = new SyncScheduler(kit.Vault, kit.Settings);
        var statuses = new List<string>();
        sync.StatusChanged += statuses.Add;

        await sync.RunAsync("kapalı");
        Assert.Empty(statuses);

        kit.Settings.SyncEnabled = true;
        kit.Settings.SyncServerUrl = "http://127.0.0.1:1";
        await sync.RunAsync("ulaşılamaz");
        Assert.Equal("Eşzamanlama sunucusuna ulaşılamadı.", statuses.Single());
        Assert.Null(kit.Settings.LastSyncUtc);

        sync.Dispose();
        await sync.RunAsync("kapandı");
        Assert.Single(statuses);
    }
}
