/*
 * Holds one snapshot of display settings together with the two settings file paths, as a
 * positional record whose instances compare by value.
 */
namespace PubgLatencyOptimizer;

/// <summary>
/// Nullable members keep a missing value apart from a real zero or false.
/// </summary>
internal sealed record PubgGraphicsConfiguration(
    string GameUserSettingsPath,
    string EngineIniPath,
    bool GameUserSettingsFound,
    int? FullscreenMode,
    string WindowMode,
    bool? VSyncEnabled,
    string InGameFrameRateLimitType,
    bool? FrameRateUnlimited,
    double? EffectiveFrameRateLimit,
    double? UnrealFrameRateLimit,
    int? ResolutionWidth,
    int? ResolutionHeight,
    string EngineSetResolution,
    int? EngineResolutionWidth,
    int? EngineResolutionHeight,
    bool EngineResolutionConflict);
