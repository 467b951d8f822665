namespace PubgLatencyOptimizer.Tests;

/// <summary>
/// The PUBG driver profile job against the NVAPI stand-in (stubs/nvapi, built by its build.sh).
/// </summary>
public sealed class NvidiaProfileTests
{
    /// <summary>
    /// The setting id, written in hex in the profile file's setting lines.
    /// </summary>
    private const uint PreferredPState = 0x1057EB71U;
    private const string PubgProfile = "PLAYERUNKNOWN'S BATTLEGROUNDS";

    [Fact]
    public void MainToggleOnSetsMaximumPerformanceAndOffBringsBackTheInheritedSetting()
    {
        string profiles = UseDriverProfiles(null);
        var nvidia = new NvidiaProfileIntegration(new AppSettings());

        nvidia.Apply(true);

        Assert.Equal("NVIDIA PUBG 최고 성능·셰이더 캐시 적용", nvidia.LastSummary);
        // After on, the file holds exactly one setting line, for this id.
        Assert.Equal(["setting\t0x1057EB71\t1\t0\t0\t0"], SettingLines(profiles));
        // The journal records the original as effective value 5, inherited from the default
        // profile.
        NvidiaDrsSettingSnapshot original = AppSettings.Load().NvidiaPubgProfileBackup!.Settings
            .Single(setting => setting.SettingId == PreferredPState);
        Assert.Equal((5U, NvidiaProfileSettingLocation.DefaultProfile), (original.EffectiveValue, original.Location));
        // Right after apply, nothing differs from the desired state.
        Assert.False(nvidia.HasDesiredStateDrift(true));

        nvidia.Apply(false);

        Assert.Equal("NVIDIA PUBG 프로필 원본 복구", nvidia.LastSummary);
        // Off removes the explicit setting line, so the value is inherited again.
        Assert.Empty(SettingLines(profiles));
        AppSettings saved = AppSettings.Load();
        Assert.Null(saved.NvidiaPubgProfileBackup);
        // Both the full-profile journal and the older single-setting journal are cleared.
        Assert.Null(saved.NvidiaPreferredPStateBackup);
    }

    [Fact]
    public void NoDriverValueChangesWhenTheJournalCannotBeSaved()
    {
        string profiles = UseDriverProfiles(null);
        // A file where the data folder belongs makes every settings save fail.
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.DirectoryPath)!);
        // An empty file sits where the data folder should be, so every settings save fails with an
        // IOException.
        File.WriteAllText(AppSettings.DirectoryPath, "");
        try
        {
            var nvidia = new NvidiaProfileIntegration(new AppSettings());

            // The journal save fails before any driver write, so the profile file gains no setting
            // lines.
            Assert.Throws<IOException>(() => nvidia.Apply(true));
            Assert.Empty(SettingLines(profiles));
        }
        finally
        {
            // Deleting the file frees the data folder path for later tests.
            File.Delete(AppSettings.DirectoryPath);
        }
    }

    [Theory]
    [InlineData("setting\t0x1057EB71\t0\t1\t0\t1\n", "", "BaseProfile")]
    [InlineData("", "setting\t0x1057EB71\t3\t0\t0\t0\n", "CurrentProfile")]
    [InlineData("", "setting\t0x1057EB71\t2\t1\t2\t1\n", "CurrentProfile")]
    public void OffRestoresInheritedOwnAndPredefinedValues(
        string baseSettings,
        string pubgSettings,
        string originalLocation)
    {
        // A base profile and a PUBG profile bound to tslgame.exe. The first case sets the value on
        // the base profile, and the original is expected to be recorded from BaseProfile. The
        // other two give the PUBG profile its own value, and the original is expected to be
        // recorded from CurrentProfile.
        string profiles = UseDriverProfiles(
            $"profile\tBase Profile\t1\n{baseSettings}profile\t{PubgProfile}\t1\napp\ttslgame.exe\n{pubgSettings}");
        List<string> before = SettingLines(profiles);
        var nvidia = new NvidiaProfileIntegration(new AppSettings());

        nvidia.Apply(true);

        // The text after the PUBG profile name is that profile's section, so this checks that its
        // own value became 1.
        Assert.Contains("setting\t0x1057EB71\t1\t", File.ReadAllText(profiles).Split(PubgProfile)[1]);
        Assert.Equal(originalLocation, AppSettings.Load().NvidiaPreferredPStateBackup!.Location.ToString());

        nvidia.Apply(false);

        // Off has to reproduce the starting setting lines exactly, including values that lived on
        // the base profile.
        Assert.Equal(before, SettingLines(profiles));
    }

    [Fact]
    public void OnlyTheLegacyAliasOfTheSnapshotsPowerEntryIsACompatibleJournal()
    {
        // A schema-2 journal holding the power entry and one other setting, plus a schema-1 alias
        // describing the same power entry.
        var snapshot = new NvidiaPubgProfileSnapshot(2, "tslgame.exe", PubgProfile,
        [
            new NvidiaDrsSettingSnapshot(PreferredPState, 0, 5U, 0U, NvidiaProfileSettingLocation.DefaultProfile, false, false),
            new NvidiaDrsSettingSnapshot(0x00198FFFU, 0, 1U, 0U, NvidiaProfileSettingLocation.DefaultProfile, false, false)
        ]);
        var alias = new NvidiaPreferredPStateSnapshot(1, "tslgame.exe", PubgProfile, 5U, NvidiaProfileSettingLocation.DefaultProfile, false);

        // The journals count as compatible only while the alias matches on value, location and
        // profile name and keeps schema 1; each `with` changes a single field, and that alone
        // breaks compatibility.
        Assert.True(NvidiaProfileOptimizer.AreCompatibleJournals(snapshot, alias));
        Assert.False(NvidiaProfileOptimizer.AreCompatibleJournals(snapshot, alias with { EffectiveValue = 1U }));
        Assert.False(NvidiaProfileOptimizer.AreCompatibleJournals(snapshot, alias with { Location = NvidiaProfileSettingLocation.CurrentProfile }));
        Assert.False(NvidiaProfileOptimizer.AreCompatibleJournals(snapshot, alias with { ProfileName = "Other" }));
        Assert.False(NvidiaProfileOptimizer.AreCompatibleJournals(snapshot, alias with { SchemaVersion = 2 }));
    }

    /// <summary>
    /// Points the stand-in at a new profiles file (null: it seeds its starting profiles) and
    /// clears the settings.
    /// </summary>
    private static string UseDriverProfiles(string? content)
    {
        TestEnvironment.ResetDataFolder();
        // A fresh file per call, so tests never share driver state.
        string path = Path.Combine(TestEnvironment.Root, $"nvapi-{Guid.NewGuid():N}.txt");
        if (content != null)
        {
            File.WriteAllText(path, content);
        }

        Environment.SetEnvironmentVariable("NVAPI_STANDIN_PROFILES", path);
        return path;
    }

    private static List<string> SettingLines(string path) =>
        File.Exists(path) ? File.ReadAllLines(path).Where(line => line.StartsWith("setting")).ToList() : [];
}
