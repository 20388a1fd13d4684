/*
 * Tests the settings, overlay layout and G-force stores against a throwaway data folder: profile
 * switching and seeding, audio settings migration, UI scale snapping and clamping, layout
 * migration, and moving legacy G-force data into its own file. The fixture sets XDG_DATA_HOME
 * before any test constructor runs, and each test constructor checks that AppPaths resolved its
 * default directory under that root. FreshProfile switches AppPaths to a named profile and deletes
 * its files, so a test starts with no settings. Dispose switches back to the default after every
 * test.
 */
using System.Text.Json;
using dorvonix.Models;
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// Points LocalApplicationData at a temporary folder before AppPaths is first touched. AppPaths
/// and the stores are static, so every test that uses them lives in the one class below. That class
/// runs alone, after the others: the relay tests also write under LocalApplicationData.
/// </summary>
[CollectionDefinition(nameof(DataFolderFixture), DisableParallelization = true)]
public sealed class DataFolderFixture : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder with this prefix.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("selrebex-data-").FullName;

    public DataFolderFixture() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    public void Dispose()
    {
        // AppPaths is pointed back at its default before the folder holding that default is
        // deleted.
        AppPaths.UseDefault();
        Directory.Delete(Root, recursive: true);
    }
}

[Collection(nameof(DataFolderFixture))]
public sealed partial class StoresTests : IClassFixture<DataFolderFixture>, IDisposable
{
    public StoresTests(DataFolderFixture fixture)
    {
        // This fails at once if AppPaths had already resolved its default directory before the
        // variable was set, because the stores would then write outside the temporary root.
        Assert.StartsWith(fixture.Root, AppPaths.DefaultDataDirectory);
    }

    public void Dispose() => AppPaths.UseDefault();

    /// <summary>Switches to a profile whose files are all removed, so each test starts empty.</summary>
    private static void FreshProfile(string name)
    {
        Assert.True(AppPaths.UseProfile(name, out _));
        // Only files are deleted, not subfolders, so profile folders nested below a data directory
        // survive.
        foreach (var file in Directory.GetFiles(AppPaths.DataDirectory)) File.Delete(file);
    }

    [Fact]
    public void UseProfile_RejectsBadNamesAndSeedsANewProfileOnlyOnce()
    {
        AppPaths.UseDefault();
        SettingsStore.SaveUpdateFeedUrl("https://default.example/");

        // A name that climbs out of the profiles folder and a 33-character name are both refused
        // with error text. ProfileName stays null, which means the default is still active.
        Assert.False(AppPaths.UseProfile("../escape", out var error));
        Assert.NotEmpty(error);
        Assert.False(AppPaths.UseProfile(new string('a', 33), out _));
        Assert.Null(AppPaths.ProfileName);

        // Surrounding spaces are trimmed. A new profile is seeded from the default settings, so it
        // starts with the default feed URL.
        Assert.True(AppPaths.UseProfile("  seeded_1 ", out _));
        Assert.Equal(Path.Combine(AppPaths.DefaultDataDirectory, "profiles", "seeded_1"), AppPaths.DataDirectory);
        Assert.Equal("https://default.example/", SettingsStore.LoadUpdateFeedUrl());
        SettingsStore.SaveUpdateFeedUrl("https://profile.example/");

        // After the profile saved its own URL, the default still has its own URL. Reopening the
        // profile does not seed it again, so the profile keeps the value it saved.
        AppPaths.UseDefault();
        Assert.Equal("https://default.example/", SettingsStore.LoadUpdateFeedUrl());
        Assert.True(AppPaths.UseProfile("seeded_1", out _));
        Assert.Equal("https://profile.example/", SettingsStore.LoadUpdateFeedUrl());
    }

    [Fact]
    public void LoadAudioSettings_MigratesOnceAndKeepsARuleTheUserReEnabled()
    {
        FreshProfile("audio");

        // For a profile with no settings file, the migration disables a subset of the known rule
        // ids that includes "annunciator-missiles", and leaves muting off.
        var (disabled, muted) = SettingsStore.LoadAudioSettings();
        Assert.False(muted);
        Assert.Superset(new HashSet<string>(AudioAlertService.AllRuleIds), disabled);
        Assert.Contains("annunciator-missiles", disabled);

        string reEnabled = AudioAlertService.AllRuleIds[0];
        // Saving every disabled id except one re-enables that rule. The next load must not disable
        // it again, which shows the migration runs only once per file.
        SettingsStore.SaveAudioSettings(disabled.Where(id => id != reEnabled), muted: true);
        (disabled, muted) = SettingsStore.LoadAudioSettings();
        Assert.True(muted);
        Assert.DoesNotContain(reEnabled, disabled);
    }

    [Fact]
    public void LoadAudioSettings_RunsOnlyTheMissingStepForAVersion3File()
    {
        FreshProfile("audio3");
        // A version 3 file already lists "X". Loading keeps "X" and adds only the two ids of the
        // later step, giving exactly three entries.
        File.WriteAllText(AppPaths.SettingsFile, """{ "AudioVersion": 3, "DisabledAudio": [ "X" ] }""");

        var (disabled, _) = SettingsStore.LoadAudioSettings();

        Assert.Equal(new HashSet<string> { "X", "annunciator-missiles", "countermeasures-low" }, disabled);
    }

    [Fact]
    public void UiScale_IsClampedAndSnappedAndACorruptFileGivesDefaults()
    {
        FreshProfile("scale");
        // A manual scale of 1.234 is snapped to 1.25, a stored 9 is clamped to 1.65, and
        // unparseable JSON gives automatic mode at 1.0.
        SettingsStore.SaveUiScaleSettings(isAuto: false, manualScale: 1.234);
        Assert.Equal((false, 1.25), SettingsStore.LoadUiScaleSettings());

        File.WriteAllText(AppPaths.SettingsFile, """{ "UiScaleMode": "Manual", "ManualUiScale": 9 }""");
        Assert.Equal((false, 1.65), SettingsStore.LoadUiScaleSettings());

        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        Assert.Equal((true, 1.0), SettingsStore.LoadUiScaleSettings());
    }

    [Fact]
    public void OverlayLayout_Version1FileMigratesToVersion5AndIsNotReseededAfterSave()
    {
        FreshProfile("layout");
        File.WriteAllText(AppPaths.OverlayLayoutFile, """{ "Version": 1, "Scale": 1.4, "ValueTuning": null }""");

        // From a version 1 file, the old Scale moves to NameplateScale, AutoScale turns off, a
        // null ValueTuning is filled, and AddedCells is seeded with every catalog key.
        var layout = OverlayLayoutStore.Load();
        Assert.Equal(5, layout.Version);
        Assert.Equal(1.4, layout.NameplateScale);
        Assert.False(layout.AutoScale);
        Assert.NotNull(layout.ValueTuning);
        Assert.Equal(OverlayValueCatalog.All.Select(d => d.Key).ToHashSet(), layout.AddedCells);

        string removed = layout.AddedCells.First();
        layout.AddedCells.Remove(removed);
        // The saved file carries version 5, so loading it runs no migration and the removed cell
        // is not seeded back.
        OverlayLayoutStore.Save(layout);
        Assert.DoesNotContain(removed, OverlayLayoutStore.Load().AddedCells);

        File.WriteAllText(AppPaths.OverlayLayoutFile, "{ broken");
        // A file that cannot be parsed gives a default layout, checked here through Scale.
        Assert.Equal(new OverlayLayout().Scale, OverlayLayoutStore.Load().Scale);
    }

    [Fact]
    public void GForceProfiles_DefaultPathMigratesLegacyJsonShips()
    {
        FreshProfile("legacy");
        // This is the older shape: G-force settings stored inside the settings file under
        // GForceByShip, with CautionG changed to 7 so the migrated value can be recognised.
        var legacy = new { GForceByShip = new Dictionary<string, GForceSettings> { ["AEGS_Gladius"] = GForceSettings.Default with { CautionG = 7 } } };
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(legacy));

        var set = GForceProfileStore.Load();

        // The first Load migrates the legacy entry and writes the profiles file. The second Load
        // reads that file, and the entry is found under both spellings of the ship key.
        Assert.Equal(7, set.Ships["aegs_gladius"].Applied.CautionG);
        Assert.True(File.Exists(AppPaths.GForceProfilesFile));
        Assert.Equal(7, GForceProfileStore.Load().Ships["AEGS_Gladius"].Applied.CautionG);
    }
}
