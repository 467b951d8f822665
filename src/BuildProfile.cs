namespace PubgLatencyOptimizer;

/// <summary>
/// Edition switches of the public distribution (공용 배포판). Parts that these switch off stay in
/// the build but are never reached.
/// </summary>
internal static class BuildProfile
{
    public const bool IsPublicDistribution = true;
    public const bool EnableVbsTweaks = false;
    public const bool ApplyAdvancedHardwareTweaks = false;
    public const bool ManageDefenderExclusions = false;
    public const bool EnableAutomaticStartup = false;
    public const bool ManageBackgroundServices = false;
    public const bool EnablePerformanceComparison = false;
    public const bool ManageNvidiaPubgProfile = true;
    public const bool ManageNetworkAdapterDriverSettings = true;
    public const bool ManageBackgroundProcesses = true;
    public const bool EnableRuntimeBooster = true;
    public const bool ManageUnicornAutomatically = false;
    public const bool EnableGameTimerResolution = false;
    public const bool EnableGameProcessQoSCorrection = false;
}

internal static class AppInfo
{
    public const string ProductName = "nortalio 배그 최적화 · 공용 배포판";
}
