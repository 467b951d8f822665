using System.Diagnostics;

namespace PubgLatencyOptimizer;

/// <summary>
/// A quick look at the process list when the game starts, for overlay, capture and network filter
/// apps that run beside PUBG. It only reports; nothing is changed.
/// </summary>
internal static class GameConflictDetector
{
    private static readonly (string ProcessName, string Advisory)[] KnownConflicts =
    {
        ("RTSS", "RivaTuner 오버레이가 실행 중입니다. 다른 오버레이와 겹치면 프레임이 흔들릴 수 있습니다."),
        ("MSIAfterburner", "MSI Afterburner가 실행 중입니다. 게임 중 오버레이·모니터링은 필요할 때만 켜 두세요."),
        ("obs64", "OBS 화면 캡처가 실행 중입니다. 녹화·방송 중이 아니라면 종료하는 것이 좋습니다."),
        ("obs32", "OBS 화면 캡처가 실행 중입니다. 녹화·방송 중이 아니라면 종료하는 것이 좋습니다."),
        ("UnicornPro", "Unicorn Pro 네트워크 필터가 실행 중입니다. 게임 트래픽 지연이 늘 수 있습니다.")
    };

    public static IReadOnlyList<string> DetectLightweightAtGameStart()
    {
        var advisories = new List<string>();
        foreach (var (processName, advisory) in KnownConflicts)
        {
            var processes = Process.GetProcessesByName(processName);
            if (processes.Any(PubgTargets.IsInCurrentSession) && !advisories.Contains(advisory))
                advisories.Add(advisory);
            foreach (var process in processes)
                process.Dispose();
        }
        return advisories;
    }
}
