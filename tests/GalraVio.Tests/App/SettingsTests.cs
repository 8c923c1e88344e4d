/*
 * Checks how SettingsStore.ApplyPatch treats a patch object. Known keys are merged and saved, and
 * unknown keys are ignored. A wrongly typed value rejects the whole patch, shell-only fields are
 * left untouched, and unknown enum-like values and split-app entries are sanitized. Each test
 * first deletes settings.json so the store starts from its defaults, inside the temporary data
 * folder the App collection's fixture sets up.
 */
using System.Text.Json.Nodes;
using GalraVio.App.Services;
using GalraVio.Core;

namespace GalraVio.Tests.App;

[Collection("App")]
public class SettingsTests
{
    private static SettingsStore Fresh()
    {
        File.Delete(Path.Combine(OwConstants.UserDataDir, "settings.json"));
        return new SettingsStore();
    }

    [Fact]
    public void A_patch_merges_known_keys_and_is_saved()
    {
        var store = Fresh();
        (AppSettings Before, AppSettings After)? changed = null;
        store.Changed += (before, after) => changed = (before, after);

        // unknownKey has no matching setting and is dropped without failing the patch.
        store.ApplyPatch(JsonNode.Parse("""{"autoConnect":true,"splitMode":"exclude","unknownKey":1}""")!.AsObject());
        Assert.True(store.Current.AutoConnect);
        Assert.Equal("exclude", store.Current.SplitMode);
        Assert.False(changed!.Value.Before.AutoConnect);
        // A second store reads settings.json again, so this proves the patch was written to disk.
        Assert.True(new SettingsStore().Current.AutoConnect);
    }

    [Fact]
    public void A_wrongly_typed_value_drops_the_whole_patch()
    {
        var store = Fresh();
        // The string for autoConnect rejects the whole patch, so blockAds keeps its default of
        // true even though it appears first.
        store.ApplyPatch(JsonNode.Parse("""{"blockAds":false,"autoConnect":"yes"}""")!.AsObject());
        Assert.True(store.Current.BlockAds);
        Assert.False(store.Current.AutoConnect);
    }

    [Fact]
    public void Shell_state_and_host_strings_are_not_patched_from_the_page()
    {
        var store = Fresh();
        store.ApplyPatch(JsonNode.Parse("""{"trayHintShown":true,"hostStrings":{"TrayOpen":"x"}}""")!.AsObject());
        Assert.False(store.Current.TrayHintShown);
        Assert.Null(store.Current.HostStrings);
    }

    [Fact]
    public void Sanitize_snaps_unknown_values_back_and_cleans_the_split_list()
    {
        var store = Fresh();
        // Expected: splitMode falls back to off, uiLanguage to en, and emailLanguage de to ru. The
        // first path is trimmed, the second matches it ignoring case and is dropped, and the blank
        // one is removed, leaving one entry.
        store.ApplyPatch(JsonNode.Parse("""
            {"splitMode":"everything","uiLanguage":"xx","emailLanguage":"de",
             "splitApps":[{"path":" C:\\Apps\\a.exe "},{"path":"c:\\apps\\A.EXE","name":"dup"},{"path":"  "}]}
            """)!.AsObject());
        var s = store.Current;
        Assert.Equal(("off", "en", "ru"), (s.SplitMode, s.UiLanguage, s.EmailLanguage));
        Assert.Equal(@"C:\Apps\a.exe", Assert.Single(s.SplitApps).Path);
    }
}
