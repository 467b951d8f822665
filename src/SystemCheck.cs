using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PubgLatencyOptimizer;

/// <summary>
/// Read-only system check: display refresh rate, the drive PUBG is installed on and the active
/// network connection. Each stage reports what it could read; nothing is changed.
/// </summary>
internal static class SystemCheck
{
    private const string PubgUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 578080";
    private const int EnumCurrentSettings = -1;
    private const long LowFreeSpaceBytes = 10L * 1024 * 1024 * 1024;

    public static SystemCheckResult? LastDetailedResult { get; private set; }

    /// <summary>
    /// Runs every stage and returns the derived issue list (LegacyIssues). Returns null when
    /// shouldAbort answers true between stages; LastDetailedResult then keeps the earlier result.
    /// </summary>
    public static List<string>? Run(Func<bool>? shouldAbort)
    {
        var readers = new Func<SystemCheckStageResult>[]
        {
            () => ReadStage("display", "화면 주사율", "화면 주사율을 확인하지 못했습니다.", ReadDisplay),
            () => ReadStage("storage", "게임 저장장치", "게임 저장장치를 확인하지 못했습니다.", ReadStorage),
            () => ReadStage("network", "네트워크 연결", "네트워크 연결을 확인하지 못했습니다.", ReadNetwork)
        };
        var stages = new List<SystemCheckStageResult>();
        foreach (var read in readers)
        {
            if (shouldAbort?.Invoke() == true) return null;
            stages.Add(read());
        }
        if (shouldAbort?.Invoke() == true) return null;

        var result = new SystemCheckResult(stages);
        LastDetailedResult = result;
        return result.LegacyIssues.ToList();
    }

    /// <summary>
    /// A stage whose reading fails is Unavailable, never Normal; the cause goes to errors.log.
    /// </summary>
    internal static SystemCheckStageResult ReadStage(string key, string name, string unavailableSummary,
        Func<SystemCheckStageResult> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            SystemTweakHelpers.LogApplicationFailure($"시스템 점검 확인 불가: {name}", ex);
            return new SystemCheckStageResult(key, name, SystemCheckStatus.Unavailable, unavailableSummary, []);
        }
    }

    private static SystemCheckStageResult ReadDisplay()
    {
        var screen = Screen.PrimaryScreen ?? throw new InvalidOperationException("주 모니터를 찾지 못했습니다.");
        var current = NewDevMode();
        if (!NativeMethods.EnumDisplaySettingsW(screen.DeviceName, EnumCurrentSettings, ref current))
            throw new InvalidOperationException($"{screen.DeviceName}의 현재 디스플레이 모드를 읽지 못했습니다.");

        // The highest rate among the modes at the current resolution.
        var maximum = current.dmDisplayFrequency;
        var mode = NewDevMode();
        for (var index = 0; NativeMethods.EnumDisplaySettingsW(screen.DeviceName, index, ref mode); index++)
        {
            if (mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight)
                maximum = Math.Max(maximum, mode.dmDisplayFrequency);
        }
        // 0 and 1 stand for the hardware default rate, which Windows does not name.
        if (current.dmDisplayFrequency <= 1)
            throw new InvalidOperationException($"{screen.DeviceName}이(가) 주사율을 알려 주지 않았습니다.");
        return DisplayStage(current.dmDisplayFrequency, maximum, current.dmPelsWidth, current.dmPelsHeight);
    }

    internal static SystemCheckStageResult DisplayStage(int currentHz, int maximumHz, int width, int height)
    {
        var summary = $"현재 {currentHz}Hz로 동작합니다.";
        if (maximumHz > currentHz)
            return new SystemCheckStageResult("display", "화면 주사율", SystemCheckStatus.Warning, summary,
                [$"모니터가 지원하는 최대 {maximumHz}Hz보다 낮은 {currentHz}Hz로 동작합니다. Windows 디스플레이 설정에서 주사율을 최대로 바꿔 주세요."]);
        return new SystemCheckStageResult("display", "화면 주사율", SystemCheckStatus.Normal, summary,
            [$"해상도 {width}×{height}, 최대 {maximumHz}Hz"]);
    }

    private static SystemCheckStageResult ReadStorage()
    {
        // Steam writes the install folder to its uninstall entry in the 32-bit registry view.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var key = machine.OpenSubKey(PubgUninstallKey, false);
        var installPath = key?.GetValue("InstallLocation") as string;
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            return StorageStage(null, DriveType.Unknown, 0, 0);

        var fullPath = Path.GetFullPath(installPath);
        var drive = DriveInfo.GetDrives()
            .Where(candidate => fullPath.StartsWith(candidate.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(candidate => candidate.RootDirectory.FullName.Length)
            .FirstOrDefault() ?? throw new DriveNotFoundException($"{fullPath}의 드라이브를 찾지 못했습니다.");
        if (!drive.IsReady)
            throw new IOException($"{drive.Name} 드라이브가 준비되지 않았습니다.");
        return StorageStage(fullPath, drive.DriveType, drive.AvailableFreeSpace, drive.TotalSize);
    }

    internal static SystemCheckStageResult StorageStage(string? installPath, DriveType driveType, long freeBytes, long totalBytes)
    {
        if (installPath is null)
            return new SystemCheckStageResult("storage", "게임 저장장치", SystemCheckStatus.NotApplicable,
                "PUBG 설치 위치를 찾지 못했습니다.", []);

        var summary = $"여유 공간 {freeBytes / 1073741824.0:0.#}GB / 전체 {totalBytes / 1073741824.0:0.#}GB";
        var findings = new List<string>();
        if (driveType is DriveType.Removable or DriveType.Network)
            findings.Add("게임이 외장·네트워크 저장장치에 설치되어 있습니다. 로딩 지연과 끊김을 줄이려면 내장 SSD에 설치하세요.");
        if (freeBytes < LowFreeSpaceBytes)
            findings.Add("게임 저장장치의 여유 공간이 10GB보다 적습니다. 업데이트와 셰이더 캐시를 위해 공간을 확보하세요.");
        if (findings.Count > 0)
            return new SystemCheckStageResult("storage", "게임 저장장치", SystemCheckStatus.Warning, summary, findings);
        return new SystemCheckStageResult("storage", "게임 저장장치", SystemCheckStatus.Normal, summary,
            [$"설치 위치 {installPath}"]);
    }

    private static SystemCheckStageResult ReadNetwork()
    {
        // The active connection is the first interface that is up and has a default gateway.
        var active = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(adapter => (Adapter: adapter, Gateway: adapter.GetIPProperties().GatewayAddresses
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                    ? !address.Equals(System.Net.IPAddress.Any)
                    : !address.Equals(System.Net.IPAddress.IPv6Any))))
            .FirstOrDefault(entry => entry.Gateway is not null);
        return active.Adapter is null
            ? NetworkStage(null, NetworkInterfaceType.Unknown, null)
            : NetworkStage(active.Adapter.Name, active.Adapter.NetworkInterfaceType, active.Gateway!.ToString());
    }

    internal static SystemCheckStageResult NetworkStage(string? adapterName, NetworkInterfaceType type, string? gateway)
    {
        if (adapterName is null)
            return new SystemCheckStageResult("network", "네트워크 연결", SystemCheckStatus.NotApplicable,
                "활성 연결을 찾지 못했습니다.", []);
        if (type == NetworkInterfaceType.Wireless80211)
            return new SystemCheckStageResult("network", "네트워크 연결", SystemCheckStatus.Warning,
                $"무선 연결({adapterName})을 사용 중입니다.",
                ["무선(Wi-Fi) 연결은 핑 변동과 패킷 손실이 생기기 쉽습니다. 가능하면 유선 연결을 사용하세요."]);
        var kind = type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Ethernet3Megabit
            ? "유선"
            : type.ToString();
        return new SystemCheckStageResult("network", "네트워크 연결", SystemCheckStatus.Normal,
            $"{kind} 연결({adapterName})을 사용 중입니다.", [$"기본 게이트웨이 {gateway}"]);
    }

    private static NativeMethods.DevMode NewDevMode()
        => new() { dmSize = (short)Marshal.SizeOf<NativeMethods.DevMode>() };

    private static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DevMode devMode);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }
    }
}
