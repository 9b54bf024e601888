/*
 * Drives the desktop app's real windows inside one headless Avalonia session that is started once
 * and shared by every test, with the data folder and the settings folder redirected into a
 * temporary directory first. Most tests run their body on the session's dispatcher through Run,
 * while the editor test dispatches a synchronous lambda directly. A test builds a vault with fast
 * key-derivation settings, opens a window, sets control values and raises clicks, mouse or drag
 * input. It then polls with WaitFor until asynchronous work shows up before asserting on the view
 * model, the vault or AppSettings. Main windows are closed only after PrepareForLock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Privalix.Client;
using Privalix.Core.Crypto;
using Privalix.Core.Data;
using Privalix.Core.Security;
using Privalix.Core.Vault;
using Privalix.Desktop;
using Privalix.Desktop.Views;

namespace Privalix.Desktop.Tests;

/// <summary>
/// Passed to HeadlessUnitTestSession.StartNew as the entry-point type, so the session builds the
/// real App on Avalonia's headless platform through BuildAvaloniaApp.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The unlock window's create and unlock, and the editor's formatting, through the real windows.</summary>
public class DesktopWindowTests
{
    /// <summary>
    /// One temporary folder serves the whole class, and each test's vault gets its own subfolder
    /// under it. Static initializers run in textual order, so Home already holds a value when Start
    /// reads it.
    /// </summary>
    private static readonly string Home = Directory.CreateTempSubdirectory("privalix-desktop-").FullName;
    private static readonly HeadlessUnitTestSession Session = Start();

    /// <summary>
    /// Both settings are process-wide, so they must be in place before the session and any
    /// AppSettings instance are created.
    /// </summary>
    private static HeadlessUnitTestSession Start()
    {
        // "Bu bilgisayarda başla" and the settings file both go under this test's own folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        AppSettings.SettingsFolder = Path.Combine(Home, "Privalix");
        return HeadlessUnitTestSession.StartNew(typeof(TestApp));
    }

    /// <summary>
    /// Waits for the whole async body: an async lambda given to Dispatch itself binds to its
    /// Func&lt;TResult&gt; form, which returns at the first await and leaves the rest unchecked.
    /// </summary>
    private static Task Run(Func<Task> body)
        => Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    /// <summary>
    /// The ! only silences the nullable warning: a name that is not in the window's name scope
    /// still returns null here and fails at the caller's first use.
    /// </summary>
    private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises only the routed Click event on the button, so the Click handlers run without any
    /// pointer input being simulated.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches buttons whose Content is exactly this string; a button whose content is a control
    /// never matches. First throws when no button matches.
    /// </summary>
    private static Button ButtonWith(Window window, string content)
        => window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content);

    /// <summary>
    /// Checks the condition before each 50 ms delay, so a condition that is already true returns at
    /// once. The assertion fails once waited reaches 60000, that is, after 1200 delays. Each await
    /// yields the dispatcher, so the window's asynchronous work can go on meanwhile.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 60_000, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public Task UnlockWindowCreatesAVaultThenOpensItWithThePinAndCountsAWrongOne() => Run(async () =>
    {
        var settings = new AppSettings();
        var wizard = new UnlockWindow(settings);
        PrivalixVault? created = null;
        wizard.Unlocked += v => created = v;
        wizard.Show();
        Click(ButtonWith(wizard, "Bu bilgisayarda başla"));

        // A matching but five-digit PIN, and then a six-digit pair that differs in its last digit,
        // must both leave Create disabled.
        Find<TextBox>(wizard, "NewPinBox").Text = "12345";
        Find<TextBox>(wizard, "ConfirmPinBox").Text = "12345";
        Assert.False(Find<Button>(wizard, "CreateButton").IsEnabled);
        Find<TextBox>(wizard, "NewPinBox").Text = "482915";
        Find<TextBox>(wizard, "ConfirmPinBox").Text = "482916";
        Assert.False(Find<Button>(wizard, "CreateButton").IsEnabled);
        Find<TextBox>(wizard, "ConfirmPinBox").Text = "482915";
        Click(Find<Button>(wizard, "CreateButton"));

        // Creation finishes asynchronously. The vault reaches Unlocked only after the code shown
        // has been confirmed as saved and Continue is clicked.
        await WaitFor(() => Find<Control>(wizard, "ShowCodePanel").IsVisible);
        Assert.True(RecoveryCode.LooksValid(Find<TextBlock>(wizard, "RecoveryCodeText").Text!));
        Find<CheckBox>(wizard, "CodeSavedCheck").IsChecked = true;
        Click(Find<Button>(wizard, "ContinueButton"));
        Assert.NotNull(created);
        // The vault is disposed before a second window opens it again with the same settings.
        created!.Dispose();
        wizard.Close();

        var unlock = new UnlockWindow(settings);
        PrivalixVault? opened = null;
        unlock.Unlocked += v => opened = v;
        unlock.Show();
        Find<TextBox>(unlock, "PinBox").Text = "000000";
        Click(Find<Button>(unlock, "UnlockButton"));
        // A wrong PIN must raise FailedAttempts from 0 to 1 and show the error, and the right PIN
        // must reset the count to 0.
        await WaitFor(() => settings.FailedAttempts == 1);
        Assert.True(Find<TextBlock>(unlock, "PinError").IsVisible);

        Find<TextBox>(unlock, "PinBox").Text = "482915";
        Click(Find<Button>(unlock, "UnlockButton"));
        await WaitFor(() => opened is not null);
        Assert.Equal(0, settings.FailedAttempts);
        opened!.Dispose();
        unlock.Close();

        // Locked out: neither a recovery code nor picking the same vault again gets around the wait.
        settings.FailedAttempts = LockoutPolicy.FreeAttempts;
        settings.LastFailureUtc = DateTimeOffset.UtcNow;
        var locked = new UnlockWindow(settings);
        locked.Show();
        Click(ButtonWith(locked, "PIN'i unuttum"));
        Find<TextBox>(locked, "RecoveryBox").Text = "AAAAA-BBBBB-CCCCC-DDDDD";
        // The first button in the recovery panel stays disabled even with a code of the right
        // shape typed in.
        var recovery = Find<Control>(locked, "RecoveryPanel").GetLogicalDescendants().OfType<Button>().First();
        Assert.False(recovery.IsEnabled);
        // Going back and choosing to start on this computer again must neither reset the counter
        // nor re-enable the PIN box.
        Click(ButtonWith(locked, "Başka defter aç"));
        Click(ButtonWith(locked, "Bu bilgisayarda başla"));
        Assert.Equal(LockoutPolicy.FreeAttempts, settings.FailedAttempts);
        Assert.False(Find<TextBox>(locked, "PinBox").IsEnabled);
        locked.Close();
    });

    /// <summary>
    /// Every step here is synchronous, so a plain Dispatch is enough. For example, the selection 6
    /// to 10 covers "beta" and bold wraps only it.
    /// </summary>
    [Fact]
    public Task EditorFormatsTheSelectionAndContinuesAndEndsLists() => Session.Dispatch(() =>
    {
        using var vault = NewVault("editor");
        var window = OpenMainWindow(vault);
        window.Model.NewNoteCommand.Execute(null);
        var body = Find<TextBox>(window, "BodyBox");

        window.Model.EditorBody = "alpha beta";
        body.SelectionStart = 6;
        body.SelectionEnd = 10;
        window.ApplyFormat("bold");
        Assert.Equal("alpha **beta**", window.Model.EditorBody);

        // Bullet over both lines prefixes each line, and the same command over the whole prefixed
        // text (11 characters) removes the prefixes again.
        window.Model.EditorBody = "one\ntwo";
        body.SelectionStart = 0;
        body.SelectionEnd = 7;
        window.ApplyFormat("bullet");
        Assert.Equal("- one\n- two", window.Model.EditorBody);
        body.SelectionStart = 0;
        body.SelectionEnd = 11;
        window.ApplyFormat("bullet");
        Assert.Equal("one\ntwo", window.Model.EditorBody);

        // With the caret at the end of "3. item", ContinueList adds the next number, "4. ". A
        // second call on that empty item removes the marker instead. At offset 8, an unmarked
        // empty line, it returns false and leaves the text unchanged.
        window.Model.EditorBody = "3. item";
        body.CaretIndex = 7;
        Assert.True(window.ContinueList());
        Assert.Equal("3. item\n4. ", window.Model.EditorBody);
        Assert.True(window.ContinueList());
        Assert.Equal("3. item\n", window.Model.EditorBody);
        body.CaretIndex = 8;
        Assert.False(window.ContinueList());
        window.PrepareForLock();
        window.Close();
    }, CancellationToken.None);

    private static PrivalixVault NewVault(string folderName)
    {
        // WrapFloor is static and set for the whole process, so the fast Argon2 parameters are
        // accepted by every vault created afterwards. The out value is discarded.
        Argon2Params.WrapFloor = Argon2Params.Fast;
        return PrivalixVault.Create(new PrivalixPaths(Path.Combine(Home, folderName)), "482915", out _, Argon2Params.Fast).Vault!;
    }

    private static MainWindow OpenMainWindow(PrivalixVault vault)
    {
        // Each main window gets a fresh AppSettings, not the one used by the unlock test.
        var window = new MainWindow(vault, new AppSettings());
        window.Show();
        return window;
    }

    [Fact]
    public Task TheOpenNoteKeepsTheEditorAndItsFocusWhenTheListIsRebuilt() => Run(async () =>
    {
        using var vault = NewVault("focus");
        var window = OpenMainWindow(vault);
        window.Model.NewNoteCommand.Execute(null);
        // The delay gives the new note time to load into the editor before focus is taken.
        await Task.Delay(100);
        var body = Find<TextBox>(window, "BodyBox");
        body.Focus();

        // Pinning rebuilds the note list, and the open note's editor must come through it still
        // focused and enabled.
        window.Model.TogglePinCommand.Execute(null);

        Assert.True(body.IsFocused && body.IsEnabled);
        window.PrepareForLock();
        window.Close();
    });

    [Fact]
    public Task CtrlClickedNotesAreOfferedToTheExportTogether() => Run(async () =>
    {
        using var vault = NewVault("multi");
        var window = OpenMainWindow(vault);
        // These notes are created straight in the vault. The model sees them only after
        // ClearFilters reloads the list, and the new note makes the count three.
        vault.Notes.Create(null, "Birinci", "");
        vault.Notes.Create(null, "İkinci", "");
        window.Model.ClearFiltersCommand.Execute(null);
        window.Model.NewNoteCommand.Execute(null);
        await Task.Delay(100);
        var list = window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.Name == "NoteList");
        foreach (var (index, modifiers) in new[] { (1, RawInputModifiers.None), (2, RawInputModifiers.Control) })
        {
            // The point (20, 10) inside each item's container is translated into window
            // coordinates. The first click is plain and the second holds Control, so two notes end
            // up selected.
            var point = list.ContainerFromIndex(index)!.TranslatePoint(new Point(20, 10), window)!.Value;
            window.MouseDown(point, MouseButton.Left, modifiers);
            window.MouseUp(point, MouseButton.Left, modifiers);
        }
        Assert.Equal(2, window.Model.MultiSelectedIds.Count);

        // The export waits on its owned dialog. The dialog is closed only after its scope label
        // has been checked, and awaiting the command afterwards surfaces any exception it threw.
        var export = window.Model.ExportPdfCommand.ExecuteAsync(null);
        await WaitFor(() => window.OwnedWindows.Count == 1);
        Assert.Equal("Seçili 2 not", Find<RadioButton>(window.OwnedWindows[0], "ScopeCurrent").Content);
        window.OwnedWindows[0].Close();
        await export;
        window.PrepareForLock();
        window.Close();
    });

    [Fact]
    public Task AFailedSyncNowKeepsTheLastSyncTime() => Run(async () =>
    {
        using var vault = NewVault("sync");
        var lastSync = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);
        // Port 1 on the loopback address gives a server that cannot be reached. LastSyncUtc is
        // set, so the test can check that it does not change.
        var settings = new AppSettings { SyncEnabled = true, SyncServerUrl = "http://127.0.0.1:1", LastSyncUtc = lastSync };
        var window = new SettingsWindow(vault, settings);
        window.Show();

        Click(Find<Button>(window, "SyncNowButton"));
        // The button becoming enabled again marks the end of the failed attempt.
        await WaitFor(() => Find<Button>(window, "SyncNowButton").IsEnabled);

        Assert.Equal("Eşzamanlama sunucusuna ulaşılamadı.", Find<TextBlock>(window, "SyncStatusText").Text);
        Assert.Equal(lastSync, settings.LastSyncUtc);
        window.Close();
    });

    [Fact]
    public Task DroppingFilesAttachesThemAndAsksToImportMarkdown() => Run(async () =>
    {
        using var vault = NewVault("drop");
        var window = OpenMainWindow(vault);
        window.Model.NewNoteCommand.Execute(null);
        var open = window.Model.SelectedNote!.Id;
        var files = Directory.CreateDirectory(Path.Combine(Home, "dropped")).FullName;
        File.WriteAllText(Path.Combine(files, "ek.txt"), "ek");
        File.WriteAllText(Path.Combine(files, "yeni.md"), "# Bırakılan not\n\ngövde");
        var data = new DataTransfer();
        foreach (var name in new[] { "ek.txt", "yeni.md" })
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(Path.Combine(files, name)))!));

        // The drop lands at the bottom centre of the window, and DragEnter must come before Drop
        // for the window to accept it.
        var point = new Point(window.Bounds.Width / 2, window.Bounds.Height - 5);
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        await WaitFor(() => window.OwnedWindows.Count == 1);
        // The Markdown file triggers a question dialog, and answering "Evet" imports it as a new
        // note titled from its heading.
        Click(ButtonWith(window.OwnedWindows[0], "Evet"));

        await WaitFor(() => window.Model.SelectedNote?.Title == "Bırakılan not");
        // Only the text file is attached, and it goes to the note that was open at drop time. The
        // imported note starts with no attachments.
        Assert.Equal(["ek.txt"], vault.Attachments.GetForNote(open).Select(a => a.FileName));
        Assert.Empty(vault.Attachments.GetForNote(window.Model.SelectedNote!.Id));
        window.PrepareForLock();
        window.Close();
    });
}
