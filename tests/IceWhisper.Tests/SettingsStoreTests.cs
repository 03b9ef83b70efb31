/*
 * Checks that after two saves, a broken settings file loads the earlier save from ".bak", and that
 * with both files broken the defaults are used.
 */
using IceWhisper.Core.Configuration;

namespace IceWhisper.Tests;

public sealed class SettingsStoreTests
{
    [Fact]
    public void AppSettingsStoreFallsBackToBackupThenToDefaults()
    {
        using var temp = new TempDirectory();
        var path = temp.File("settings.json");
        var store = new AppSettingsStore(path);
        var first = AppSettingsSnapshot.Default with { Hotkey = new HotkeySettings("Ctrl+Alt+Space", ToggleMode: true) };
        store.Save(first);
        store.Save(first with { Hotkey = new HotkeySettings("Ctrl+Shift+D") });

        File.WriteAllText(path, "{ not json");
        Assert.Equal(first.Hotkey, store.Load().Hotkey);

        File.WriteAllText(path + ".bak", "also broken");
        Assert.Equal(AppSettingsSnapshot.Default, store.Load());
    }
}
