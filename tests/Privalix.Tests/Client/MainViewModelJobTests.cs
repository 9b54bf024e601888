/*
 * Drives each MainViewModel job end to end on a ClientKit. Dialogs are answered by setting
 * FakeShell properties before a command runs, and time passes only when a test ticks the search,
 * autosave, refresh or idle timer. Results are read both from the model and straight from the
 * vault, so a test sees whether an edit is only in the editor or already stored. Scopes is indexed
 * as all notes, pinned, archived and trash. Other sessions, reflection and direct SQL set up
 * states the UI cannot reach on its own.
 */
using System.Reflection;
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Data;
using Privalix.Core.Import;
using Privalix.Core.Markdown;
using Privalix.Core.Model;
using Privalix.Core.Vault;

namespace Privalix.Tests.Client;

/// <summary>The view model's jobs, each through MainViewModel with the test's own shell and timers.</summary>
public class MainViewModelJobTests
{
    /// <summary>
    /// Selects a note by id in the current list. Single throws if the list on screen lacks it,
    /// which is why some tests switch scope first.
    /// </summary>
    private static void Open(MainViewModel model, string noteId) =>
        model.SelectedNote = model.Notes.Single(n => n.Id == noteId);

    /// <summary>
    /// Typing only marks the note dirty. The autosave tick writes it, takes the title from the
    /// first heading line, clears the dirty flag and stops the timer. An explicit title is trimmed,
    /// and the list card shows it too.
    /// </summary>
    [Fact]
    public void New_note_is_autosaved_after_the_pause_with_a_title_from_the_body()
    {
        using var kit = new ClientKit();
        MainViewModel model = kit.Model;
        model.NewNoteCommand.Execute(null);
        string id = model.SelectedNote!.Id;

        model.EditorBody = "## Alışveriş listesi\n- süt";
        Assert.True(model.IsDirty);
        // Still the empty body from NewNote: nothing is written before the tick.
        Assert.Equal("", kit.Vault.Notes.Get(id)!.Body);
        kit.Shell.AutoSaveTimer.Tick();

        Note stored = kit.Vault.Notes.Get(id)!;
        Assert.Equal("Alışveriş listesi", stored.Title);
        Assert.Equal("## Alışveriş listesi\n- süt", stored.Body);
        Assert.False(model.IsDirty);
        Assert.False(kit.Shell.AutoSaveTimer.IsRunning);

        model.EditorTitle = "  Market  ";
        kit.Shell.AutoSaveTimer.Tick();
        Assert.Equal("Market", kit.Vault.Notes.Get(id)!.Title);
        Assert.Equal("Market", model.Notes.Single(n => n.Id == id).Title);
    }

    /// <summary>
    /// Of five notes, the all-notes scope counts three. The archived and trashed notes are left
    /// out, and each is counted in its own scope.
    /// </summary>
    [Fact]
    public void Search_scopes_and_filters_set_the_list_header_and_counts()
    {
        using var kit = new ClientKit();
        NoteStore notes = kit.Vault.Notes;
        Notebook work = kit.Vault.Notebooks.Create("İş");
        Note report = notes.Create(work.Id, "Rapor", "çeyrek raporu");
        Note pinned = notes.Create(null, "Sabit", "önemli");
        notes.SetPinned(pinned.Id, true);
        Note tagged = notes.Create(null, "Etiketli", "ev işleri");
        notes.SetTags(tagged.Id, ["ev"]);
        Note archived = notes.Create(null, "Eski", "arşivlik rapor");
        notes.SetArchived(archived.Id, true);
        Note trashed = notes.Create(null, "Çöp", "atılacak");
        notes.MoveToTrash(trashed.Id);

        MainViewModel model = kit.Model;
        Assert.Equal(new[] { 3, 1, 1, 1 }, model.Scopes.Select(s => s.Count));
        Assert.Equal(3, model.ListCount);
        Assert.Equal("Tüm notlar", model.ListHeader);

        // Search waits for its timer tick, so the count is unchanged until then. The archived note
        // that also contains rapor is not in the all-notes scope.
        model.SearchText = "rapor";
        Assert.Equal(3, model.ListCount);
        kit.Shell.SearchTimer.Tick();
        Assert.Equal(new[] { report.Id }, model.Notes.Select(n => n.Id));
        Assert.Equal("\"rapor\" araması", model.ListHeader);
        model.SearchText = "";
        kit.Shell.SearchTimer.Tick();

        var expected = new[] { new[] { pinned.Id }, new[] { archived.Id }, new[] { trashed.Id } };
        // Scopes 1 to 3 each show their single note and use their own title as the header; scope 3
        // is the trash.
        for (int scope = 1; scope <= 3; scope++)
        {
            model.SelectedScope = model.Scopes[scope];
            Assert.Equal(expected[scope - 1], model.Notes.Select(n => n.Id));
            Assert.Equal(model.Scopes[scope].Title, model.ListHeader);
        }
        Assert.True(model.IsTrashView);

        // Picking a notebook resets the scope to all notes; picking a tag afterwards clears the
        // notebook.
        model.SelectedNotebook = model.NotebookTree.Single();
        Assert.Same(model.Scopes[0], model.SelectedScope);
        Assert.Equal(new[] { report.Id }, model.Notes.Select(n => n.Id));
        Assert.Equal("İş", model.ListHeader);
        Assert.Equal(1, model.NotebookTree.Single().NoteCount);

        model.SelectedTag = model.Tags.Single();
        Assert.Null(model.SelectedNotebook);
        Assert.Equal(new[] { tagged.Id }, model.Notes.Select(n => n.Id));
        Assert.Equal("#ev", model.ListHeader);
    }

    /// <summary>
    /// Takes one note through the card actions. Delete moves a note to the trash outside the trash
    /// scope and deletes it forever inside it; the danger and confirm answers default to yes.
    /// </summary>
    [Fact]
    public async Task Pin_archive_duplicate_move_trash_restore_and_delete_forever()
    {
        using var kit = new ClientKit();
        Notebook target = kit.Vault.Notebooks.Create("Hedef");
        Note note = kit.Vault.Notes.Create(null, "Plan", "gövde");
        MainViewModel model = kit.Model;
        Open(model, note.Id);

        model.TogglePinCommand.Execute(null);
        Assert.True(kit.Vault.Notes.Get(note.Id)!.IsPinned);
        Assert.Equal(1, model.Scopes[1].Count);

        // The duplicate becomes the selected note, so the move and archive below act on the copy.
        model.DuplicateNoteCommand.Execute(null);
        Assert.Equal("Plan (kopya)", model.SelectedNote!.Title);
        string copyId = model.SelectedNote.Id;
        Assert.Equal(2, model.Scopes[0].Count);

        model.MoveToNotebookCommand.Execute(model.NotebookOptions.Single());
        Assert.Equal(target.Id, kit.Vault.Notes.Get(copyId)!.NotebookId);
        Assert.Equal("Hedef", model.NotebookPathText);

        model.ToggleArchiveCommand.Execute(null);
        Assert.True(kit.Vault.Notes.Get(copyId)!.IsArchived);
        Assert.Equal("Arşive alındı.", model.StatusText);
        Assert.Equal(1, model.Scopes[2].Count);

        Open(model, note.Id);
        await model.DeleteNoteCommand.ExecuteAsync(null);
        Assert.NotNull(kit.Vault.Notes.Get(note.Id)!.DeletedAt);
        Assert.Equal("Çöp kutusuna taşındı.", model.StatusText);
        Assert.Equal(1, model.Scopes[3].Count);

        // A trashed note opens read-only until it is restored.
        model.SelectedScope = model.Scopes[3];
        Open(model, note.Id);
        Assert.False(model.IsEditorEnabled);
        model.RestoreNoteCommand.Execute(null);
        Assert.Null(kit.Vault.Notes.Get(note.Id)!.DeletedAt);
        Assert.Equal("Geri yüklendi.", model.StatusText);

        // The note is trashed directly in the vault, so the model's trash list is stale; switching
        // scope away and back reloads it before Open can find the note.
        kit.Vault.Notes.MoveToTrash(note.Id);
        model.SelectedScope = model.Scopes[0];
        model.SelectedScope = model.Scopes[3];
        Open(model, note.Id);
        await model.DeleteNoteCommand.ExecuteAsync(null);
        Assert.Null(kit.Vault.Notes.Get(note.Id));
        Assert.Equal("Kalıcı olarak silindi.", model.StatusText);

        // Empty trash recounts the trash scope to zero and reports one note deleted.
        kit.Vault.Notes.MoveToTrash(copyId);
        await model.EmptyTrashCommand.ExecuteAsync(null);
        Assert.Null(kit.Vault.Notes.Get(copyId));
        Assert.Equal(0, model.Scopes[3].Count);
        Assert.Equal("1 not kalıcı olarak silindi.", model.StatusText);
    }

    /// <summary>
    /// Tag text accepts ; and , as separators and drops a leading # and empty pieces. İş counts as
    /// the same tag as iş, leaving two tags. Each naming command takes its name from the next
    /// queued text answer.
    /// </summary>
    [Fact]
    public async Task Tags_are_applied_and_notebooks_and_tags_are_managed()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Not", "");
        MainViewModel model = kit.Model;
        Open(model, note.Id);

        model.EditorTags = "#iş; ev, İş ,,";
        model.ApplyTagsCommand.Execute(null);
        Assert.Equal(new[] { "ev", "iş" }, model.Tags.Select(t => t.Name).Order());
        Assert.Equal(new[] { "ev", "iş" }, model.SelectedNote!.Summary.TagNames.Order());

        kit.Shell.TextAnswers.Enqueue("Dersler");
        await model.NewNotebookCommand.ExecuteAsync(null);
        Assert.Equal("Dersler", model.SelectedNotebook!.Name);
        kit.Shell.TextAnswers.Enqueue("Okul");
        await model.RenameNotebookCommand.ExecuteAsync(null);
        Assert.Equal("Okul", kit.Vault.Notebooks.GetAll().Single().Name);
        await model.DeleteNotebookCommand.ExecuteAsync(model.NotebookTree.Single());
        Assert.Empty(kit.Vault.Notebooks.GetAll());

        Open(model, note.Id);
        kit.Shell.TextAnswers.Enqueue("yuva");
        await model.RenameTagCommand.ExecuteAsync(model.Tags.Single(t => t.Name == "ev"));
        Assert.Contains("yuva", model.EditorTags);
        await model.DeleteTagCommand.ExecuteAsync(model.Tags.Single(t => t.Name == "iş"));
        Assert.Equal("yuva", model.EditorTags);
        Assert.Equal(new[] { "yuva" }, model.Tags.Select(t => t.Name));
    }

    /// <summary>
    /// Renaming or deleting a tag saves the open note's pending body at once, so the edit is stored
    /// and survives the reload.
    /// </summary>
    [Fact]
    public async Task Renaming_or_deleting_a_tag_or_notebook_keeps_the_open_notes_edit()
    {
        using var kit = new ClientKit();
        Notebook book = kit.Vault.Notebooks.Create("Okul");
        Note note = kit.Vault.Notes.Create(book.Id, "Not", "ilk");
        kit.Vault.Notes.SetTags(note.Id, ["ev", "iş"]);
        MainViewModel model = kit.Model;
        Open(model, note.Id);

        model.EditorBody = "bir";
        kit.Shell.TextAnswers.Enqueue("yuva");
        await model.RenameTagCommand.ExecuteAsync(model.Tags.Single(t => t.Name == "ev"));
        Assert.Equal(("bir", "bir"), (model.EditorBody, kit.Vault.Notes.Get(note.Id)!.Body));
        // İŞ clashes with the existing iş despite the case difference: one error message and no
        // rename.
        kit.Shell.TextAnswers.Enqueue("İŞ");
        await model.RenameTagCommand.ExecuteAsync(model.Tags.Single(t => t.Name == "yuva"));
        Assert.Equal(["\"#İŞ\" adında bir etiket zaten var."], kit.Shell.Messages);

        model.EditorBody = "iki";
        await model.DeleteTagCommand.ExecuteAsync(model.Tags.Single(t => t.Name == "iş"));
        Assert.Equal(("iki", "iki"), (model.EditorBody, kit.Vault.Notes.Get(note.Id)!.Body));

        // Deleting the notebook keeps the note, now without a notebook, and the later autosave
        // still saves into it.
        model.EditorBody = "üç";
        await model.DeleteNotebookCommand.ExecuteAsync(model.NotebookTree.Single());
        model.EditorBody = "dört";
        kit.Shell.AutoSaveTimer.Tick();
        Note stored = kit.Vault.Notes.Get(note.Id)!;
        Assert.Equal(("dört", null), (stored.Body, stored.NotebookId));
    }

    /// <summary>
    /// Adding the picture puts a link to it in the body. kur.exe counts as risky, so opening it
    /// needs the danger confirmation.
    /// </summary>
    [Fact]
    public async Task Attachments_are_added_opened_saved_linked_and_removed()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Ekli", "metin");
        MainViewModel model = kit.Model;
        Open(model, note.Id);
        string image = kit.WriteFile("resim.png", "png-baytları");
        string script = kit.WriteFile("kur.exe", "MZ");

        kit.Shell.FilesToPick = [image, script];
        await model.AddAttachmentCommand.ExecuteAsync(null);
        Assert.Equal(2, model.CurrentAttachments.Count);
        Attachment picture = model.CurrentAttachments.Single(a => a.FileName == "resim.png");
        Attachment program = model.CurrentAttachments.Single(a => a.FileName == "kur.exe");
        Assert.Contains(AttachmentLink.Url(picture.Id), model.EditorBody);
        Assert.Equal("2", model.SelectedNote!.AttachmentBadge);

        // The opened copy is a temp file with the original name and content.
        await model.OpenAttachmentCommand.ExecuteAsync(picture);
        Assert.Equal("png-baytları", File.ReadAllText(kit.Shell.OpenedPaths.Single()));
        Assert.Equal("resim.png", Path.GetFileName(kit.Shell.OpenedPaths[0]));

        kit.Shell.DangerAnswer = false;
        await model.OpenAttachmentCommand.ExecuteAsync(program);
        Assert.Single(kit.Shell.OpenedPaths);
        kit.Shell.DangerAnswer = true;
        await model.OpenAttachmentCommand.ExecuteAsync(program);
        Assert.Equal(2, kit.Shell.OpenedPaths.Count);

        kit.Shell.SavePath = Path.Combine(kit.Folder + "-files", "kopya.png");
        await model.SaveAttachmentAsCommand.ExecuteAsync(picture);
        Assert.Equal("png-baytları", File.ReadAllText(kit.Shell.SavePath));

        model.InsertAttachmentLinkCommand.Execute(program);
        Assert.Contains(AttachmentLink.FileMarkdown(program.Id, "kur.exe"), model.EditorBody);

        await model.RemoveAttachmentCommand.ExecuteAsync(picture);
        Assert.DoesNotContain(picture.Id, model.EditorBody);
        Assert.DoesNotContain(picture.Id, kit.Vault.Notes.Get(note.Id)!.Body);
        Assert.Equal(new[] { program.Id }, kit.Vault.Attachments.GetForNote(note.Id).Select(a => a.Id));

        // Locking and then preparing for shutdown deletes each temp copy handed to the shell.
        model.LockCommand.Execute(null);
        model.PrepareForShutdown();
        Assert.All(kit.Shell.OpenedPaths, path => Assert.False(File.Exists(path)));
    }

    /// <summary>
    /// A note titled Toplantı already exists, so both the single file with that heading and the
    /// folder's kopya.md raise a duplicate question.
    /// </summary>
    [Fact]
    public async Task Markdown_files_and_a_folder_are_imported_asking_about_duplicates()
    {
        using var kit = new ClientKit();
        kit.Vault.Notes.Create(null, "Toplantı", "eski");
        string single = kit.WriteFile("tek/toplanti.md", "# Toplantı\nyeni gündem");
        kit.WriteFile("Kök/giris.md", "ilk satır başlık olur");
        kit.WriteFile("Kök/Dersler/fizik.md", "# Fizik\nkuvvet");
        kit.WriteFile("Kök/Dersler/kopya.md", "# Toplantı\nikinci");
        kit.WriteFile("Kök/Dersler/not.txt", "alınmaz");
        MainViewModel model = kit.Model;

        kit.Shell.FilesToPick = [single];
        kit.Shell.DuplicateAnswer = new DuplicateDecision(DuplicateChoice.Overwrite, false);
        await model.ImportMarkdownFilesCommand.ExecuteAsync(null);
        Assert.Equal("Toplantı", kit.Shell.DuplicateQuestions.Single().Title);
        Note overwritten = kit.Vault.Notes.Get(kit.Shell.DuplicateQuestions[0].ExistingNoteId)!;
        Assert.Equal("# Toplantı\nyeni gündem", overwritten.Body);
        Assert.Equal(1, model.Scopes[0].Count);
        Assert.Equal(overwritten.Id, model.SelectedNote!.Id);

        kit.Shell.FolderToPick = Path.Combine(kit.Folder + "-files", "Kök");
        kit.Shell.DuplicateAnswer = new DuplicateDecision(DuplicateChoice.Copy, true);
        await model.ImportMarkdownFolderCommand.ExecuteAsync(null);
        // Two in total: one from the single-file import and one from the folder, where only
        // kopya.md clashes.
        Assert.Equal(2, kit.Shell.DuplicateQuestions.Count);
        // One note plus three from the folder: giris.md, fizik.md and a copy of kopya.md. not.txt
        // is ignored, and subfolders become nested notebooks.
        Assert.Equal(4, model.Scopes[0].Count);
        Assert.Equal("Kök / Dersler", kit.Vault.NotebookPath(
            kit.Vault.Notes.Query(new NoteQuery { SearchText = "kuvvet" }).Single().NotebookId));
        Assert.Contains(model.Notes, n => n.Title == "ilk satır başlık olur");
        Assert.StartsWith("3 not içe aktarıldı", kit.Shell.Messages.Last());
    }

    /// <summary>
    /// The chosen version is saved as a normal edit: body and title replaced, version number one
    /// higher, nothing left dirty.
    /// </summary>
    [Fact]
    public async Task A_restored_version_is_saved_as_a_new_version()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Sürüm", "ilk");
        MainViewModel model = kit.Model;
        Open(model, note.Id);
        model.EditorBody = "ikinci";
        model.SaveCurrentNote();
        int before = kit.Vault.Notes.Get(note.Id)!.Version;

        kit.Shell.HistoryPick = new RestoredVersion("ilk", "Sürüm 1");
        await model.ShowHistoryCommand.ExecuteAsync(null);

        Note stored = kit.Vault.Notes.Get(note.Id)!;
        Assert.Equal(("ilk", "Sürüm 1", before + 1), (stored.Body, stored.Title, stored.Version));
        Assert.False(model.IsDirty);
    }

    /// <summary>
    /// Another session saves first, so this autosave meets a newer version and asks. Either way
    /// their body stays stored. Yes saves the local text as a new note and selects it; No loads
    /// their text into the editor.
    /// </summary>
    [Theory]
    [InlineData(ChoiceAnswer.Yes)]
    [InlineData(ChoiceAnswer.No)]
    public void A_save_that_meets_a_newer_version_asks(ChoiceAnswer answer)
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Ortak", "ilk");
        MainViewModel model = kit.Model;
        Open(model, note.Id);
        using (PrivalixVault other = kit.OpenOtherSession())
        {
            Note theirs = other.Notes.Get(note.Id)!;
            theirs.Body = "onların";
            Assert.Equal(SaveOutcome.Saved, other.Notes.Save(theirs).Outcome);
        }

        kit.Shell.Choice = answer;
        model.EditorBody = "benim";
        kit.Shell.AutoSaveTimer.Tick();

        Assert.Contains("değiştirildi", kit.Shell.Messages.Single());
        Assert.Equal("onların", kit.Vault.Notes.Get(note.Id)!.Body);
        Assert.False(model.IsDirty);
        if (answer == ChoiceAnswer.Yes)
        {
            Assert.Equal("benim", kit.Vault.Notes.Get(model.SelectedNote!.Id)!.Body);
            Assert.NotEqual(note.Id, model.SelectedNote.Id);
        }
        else
        {
            Assert.Equal("onların", model.EditorBody);
        }
    }

    /// <summary>
    /// The first tick sees no outside change. After another session edits the body and adds a note,
    /// the next tick reloads the editor and the list and names where the change came from.
    /// </summary>
    [Fact]
    public void A_change_from_another_session_is_picked_up_by_the_refresh_poll()
    {
        using var kit = new ClientKit();
        Note note = kit.Vault.Notes.Create(null, "Paylaşılan", "eski");
        MainViewModel model = kit.Model;
        Open(model, note.Id);
        kit.Shell.RefreshTimer.Tick();
        Assert.Equal("eski", model.EditorBody);

        using (PrivalixVault other = kit.OpenOtherSession())
        {
            Note theirs = other.Notes.Get(note.Id)!;
            theirs.Body = "yeni";
            other.Notes.Save(theirs);
            other.Notes.Create(null, "Başka", "");
        }
        kit.Shell.RefreshTimer.Tick();

        Assert.Equal("yeni", model.EditorBody);
        Assert.Equal(2, model.ListCount);
        Assert.EndsWith("bilgisayarındaki değişiklikler alındı.", model.StatusText);
    }

    /// <summary>
    /// Reflection moves the private _lastActivityUtc six minutes back, past the five-minute limit,
    /// so renaming that field breaks this test. The tick then saves the unsaved body, raises
    /// LockRequested once and stops the idle timer.
    /// </summary>
    [Fact]
    public void Idle_time_past_auto_lock_minutes_requests_a_lock_and_lock_saves_first()
    {
        using var kit = new ClientKit();
        kit.Settings.AutoLockMinutes = 5;
        Note note = kit.Vault.Notes.Create(null, "Gizli", "");
        MainViewModel model = kit.Model;
        int locks = 0;
        model.LockRequested += (_, _) => locks++;
        Open(model, note.Id);

        kit.Shell.IdleTimer.Tick();
        Assert.Equal(0, locks);

        model.EditorBody = "kaydedilmemiş";
        typeof(MainViewModel).GetField("_lastActivityUtc", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(model, DateTime.UtcNow.AddMinutes(-6));
        kit.Shell.IdleTimer.Tick();

        Assert.Equal(1, locks);
        Assert.False(kit.Shell.IdleTimer.IsRunning);
        Assert.Equal("kaydedilmemiş", kit.Vault.Notes.Get(note.Id)!.Body);
    }

    /// <summary>
    /// Direct SQL backdates DeletedAt by 31 days in round-trip format, past the 30-day retention.
    /// Building the model then purges that note and its attachment blob, keeps the recent trashed
    /// note and writes one backup.
    /// </summary>
    [Fact]
    public void Startup_maintenance_purges_old_trash_with_its_blobs_and_backs_up_once_in_20_hours()
    {
        using var kit = new ClientKit();
        Note old = kit.Vault.Notes.Create(null, "Eski", "");
        Attachment blob = kit.Vault.Attachments.Add(old.Id, "a.txt", "içerik"u8.ToArray());
        Note recent = kit.Vault.Notes.Create(null, "Yeni", "");
        kit.Vault.Notes.MoveToTrash(old.Id);
        kit.Vault.Notes.MoveToTrash(recent.Id);
        kit.Vault.Database.Write(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE Notes SET DeletedAt = $at WHERE Id = $id;";
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.AddDays(-31).ToString("o"));
            command.Parameters.AddWithValue("$id", old.Id);
            command.ExecuteNonQuery();
        });
        kit.Settings.TrashRetentionDays = 30;
        kit.Settings.AutoBackupOnStart = true;

        MainViewModel model = kit.Model;

        Assert.Null(kit.Vault.Notes.Get(old.Id));
        Assert.False(kit.Vault.Attachments.HasBlob(blob.Sha256));
        Assert.NotNull(kit.Vault.Notes.Get(recent.Id));
        kit.Shell.RefreshTimer.Tick();
        Assert.Equal(1, model.Scopes[3].Count);
        Assert.Single(Directory.GetFiles(kit.Vault.Paths.BackupsFolder));

        // A second model built right away on the same vault and settings adds no backup, as the
        // 20-hour window has not passed.
        using var again = new MainViewModel(kit.Vault, kit.Settings, new FakeShell());
        Assert.Single(Directory.GetFiles(kit.Vault.Paths.BackupsFolder));
    }
}
