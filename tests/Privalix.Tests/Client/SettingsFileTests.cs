/*
 * Checks that AppSettings persists through a single JSON file in AppSettings.SettingsFolder.
 * Values set through MainViewModel and directly on the settings object come back from
 * AppSettings.Load, and a malformed file loads as defaults. Failed-attempt counters are saved as
 * they change, and the sync device id survives reloads. Because all tests share that one file on
 * disk, each test sees whatever the last writer left there. The first test reads back only after
 * its kit's using block has ended.
 */
using Privalix.Client;
using Privalix.Client.ViewModels;
using Privalix.Core.Model;

namespace Privalix.Tests.Client;

/// <summary>Tests that read the one settings file run alone, since every view model writes it when it closes.</summary>
[CollectionDefinition("settings file", DisableParallelization = true)]
public class SettingsFileCollection;

[Collection("settings file")]
public class SettingsFileTests
{
    /// <summary>
    /// Single throws if the folder holds no .json file or more than one. The helper therefore also
    /// asserts that exactly one settings file exists.
    /// </summary>
    private static string SettingsFile() => Directory.GetFiles(AppSettings.SettingsFolder, "*.json").Single();

    [Fact]
    public void Settings_are_saved_and_loaded_back_and_a_corrupt_file_gives_defaults()
    {
        using (var kit = new ClientKit())
        {
            MainViewModel model = kit.Model;
            model.SortMode = NoteSort.TitleAsc;
            model.IsPreviewVisible = false;
            // Toggling once from the default theme is expected to read back as Dark.
            model.ToggleThemeCommand.Execute(null);
            model.EditorFontSize = 18;
            kit.Settings.LastSyncUtc = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero);
            kit.Settings.RememberVault(kit.Folder);
        }

        AppSettings loaded = AppSettings.Load();
        // The sort mode is stored as the enum's name, and the font size comes back as a double.
        Assert.Equal(("TitleAsc", false, AppTheme.Dark, 18.0), (loaded.NoteSort, loaded.ShowPreviewPane, loaded.Theme, loaded.EditorFontSize));
        Assert.Equal(new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.Zero), loaded.LastSyncUtc);
        Assert.NotNull(loaded.VaultFolder);
        using (var kit = new ClientKit())
        {
            // A new view model built from the loaded settings must show the restored sort and
            // preview state.
            using var model = new MainViewModel(kit.Vault, loaded, kit.Shell);
            Assert.Equal(NoteSort.TitleAsc, model.SortMode);
            Assert.False(model.IsPreviewVisible);
        }

        // Invalid JSON must not make Load throw. Every field checked below comes back at its
        // default, including the cloud server URL, inactive cloud sync and no vault folder.
        File.WriteAllText(SettingsFile(), "{ \"Theme\": bozuk");
        AppSettings defaults = AppSettings.Load();
        Assert.Equal(new AppSettings().NoteSort, defaults.NoteSort);
        Assert.Equal(AppTheme.System, defaults.Theme);
        Assert.Equal(AppSettings.CloudServerUrl, defaults.SyncServerUrl);
        Assert.False(defaults.CloudActive);
        Assert.Null(defaults.VaultFolder);
    }

    [Fact]
    public void Failed_attempts_are_counted_stamped_and_saved_and_reset()
    {
        var settings = new AppSettings();
        // The instance is never saved explicitly, yet Load sees 2 attempts and a failure time.
        // Each RecordFailedAttempt call therefore writes the file itself.
        settings.RecordFailedAttempt();
        settings.RecordFailedAttempt();
        AppSettings loaded = AppSettings.Load();
        Assert.Equal(2, loaded.FailedAttempts);
        Assert.NotNull(loaded.LastFailureUtc);
        loaded.ResetFailedAttempts();
        Assert.Equal((0, null), (loaded.FailedAttempts, loaded.LastFailureUtc));
    }

    [Fact]
    public void The_sync_device_id_lasts_across_loads()
    {
        // Starts from no settings file; the "none" fallback is harmless because File.Delete does
        // not throw for a missing file.
        File.Delete(Directory.GetFiles(AppSettings.SettingsFolder, "*.json").SingleOrDefault() ?? "none");
        var first = AppSettings.Load();
        first.ConfigureSyncDevice("windows");
        var second = AppSettings.Load();
        // The second load passes a different platform name but must keep the id that the first
        // call created and saved.
        second.ConfigureSyncDevice("mac");
        Assert.NotNull(first.SyncDeviceId);
        Assert.Equal(first.SyncDeviceId, second.SyncDeviceId);
    }
}
