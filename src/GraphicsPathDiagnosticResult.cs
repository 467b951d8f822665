/*
 * Holds the results of a graphics diagnostic covering the NVIDIA GPU, VRR state, primary display
 * and PUBG settings. Summary builds one line of localized text from the record's own values,
 * joined with " | ".
 */
using System.Collections.Generic;

namespace PubgLatencyOptimizer;

internal sealed record GraphicsPathDiagnosticResult(
    bool NvidiaGpuDetected,
    bool NvidiaDrivesPrimaryDisplay,
    bool NvApiAvailable,
    bool VrrQuerySucceeded,
    bool? VrrCapabilityConfirmed,
    bool? VrrFeatureEnabled,
    bool? VrrRequested,
    bool? VrrIndicatorEnabled,
    bool? DisplayInVrrMode,
    NvidiaVrrMode VrrMode,
    int? VrrQueryStatus,
    uint? NvidiaDisplayId,
    bool VrrSampledDuringPubg,
    string? PrimaryDisplayName,
    string? PrimaryAdapterName,
    int? DisplayWidth,
    int? DisplayHeight,
    int? CurrentRefreshRateHz,
    int? MaximumRefreshRateHz,
    PubgGraphicsConfiguration Pubg,
    List<string> Warnings)
{
    public string Summary
    {
        get
        {
            var gpu = NvidiaGpuDetected
                ? NvidiaDrivesPrimaryDisplay ? "NVIDIA 주 디스플레이" : "NVIDIA GPU 감지"
                : "NVIDIA GPU 미감지";
            // An inactive mode shows the standby text only when VrrCapabilityConfirmed is true.
            // False or null fall through to the plain inactive text, and the discard arm catches
            // any other enum value.
            var vrr = VrrMode switch
            {
                NvidiaVrrMode.Active => "VRR 활성",
                NvidiaVrrMode.Inactive when VrrCapabilityConfirmed == true => "VRR 지원(현재 대기)",
                NvidiaVrrMode.Inactive => "VRR 비활성",
                NvidiaVrrMode.Unknown => "VRR 확인 불가",
                _ => "VRR 진단 불가"
            };
            // The maximum is shown only when it exceeds the current rate. For example, 144 and 240
            // give "144Hz/240Hz", while an equal or null maximum gives "144Hz".
            var refresh = CurrentRefreshRateHz is null
                ? "주사율 확인 불가"
                : MaximumRefreshRateHz > CurrentRefreshRateHz && MaximumRefreshRateHz is not null
                    ? $"{CurrentRefreshRateHz}Hz/{MaximumRefreshRateHz}Hz"
                    : $"{CurrentRefreshRateHz}Hz";
            var pubg = Pubg.GameUserSettingsFound
                ? $"PUBG {Pubg.WindowMode}, VSync {OnOff(Pubg.VSyncEnabled)}, FPS {FrameLimitText(Pubg)}"
                : "PUBG 설정 미감지";

            return $"{gpu} | {vrr} | {refresh} | {pubg} | 경고 {Warnings.Count}건";
        }
    }

    /// <summary>
    /// Null yields the unknown text instead of ON or OFF.
    /// </summary>
    private static string OnOff(bool? value) => value is null ? "확인 불가" : value.Value ? "ON" : "OFF";

    private static string FrameLimitText(PubgGraphicsConfiguration config)
    {
        // The unlimited flag wins over any stored limit. A null, zero or negative limit reads as
        // unknown, and 59.94 formats as "59.9".
        if (config.FrameRateUnlimited == true)
        {
            return "무제한";
        }

        return config.EffectiveFrameRateLimit is { } limit and > 0
            ? $"{limit:0.#}"
            : "확인 불가";
    }
}
