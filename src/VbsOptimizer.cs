using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PubgLatencyOptimizer;

/// <summary>
/// The optional VBS switch: VBS and memory integrity off in the registry and the hypervisor not
/// started at boot, each original kept under category "Vbs".
/// </summary>
internal sealed class VbsOptimizer
{
    private const string Category = "Vbs";
    private const string HypervisorLaunchType = "hypervisorlaunchtype";

    private readonly AppSettings _settings;

    public VbsOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    public void Apply(bool enabled, Func<bool>? shouldAbort)
    {
        if (shouldAbort?.Invoke() == true)
        {
            return;
        }
        if (!enabled)
        {
            Restore();
            return;
        }

        SystemTweakHelpers.SetRegistryValueWithBackup(_settings, Category, "LocalMachine",
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity", RegistryValueKind.DWord, 0);
        SystemTweakHelpers.SetRegistryValueWithBackup(_settings, Category, "LocalMachine",
            @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", RegistryValueKind.DWord, 0);
        if (shouldAbort?.Invoke() == true)
        {
            return;
        }

        var (succeeded, bcd) = SystemTweakHelpers.RunPowerShellCapture("bcdedit /enum '{current}'");
        if (!succeeded)
        {
            throw new InvalidOperationException("BCD 적용 상태를 읽지 못했습니다.");
        }

        var current = Regex.Match(bcd, @"^\s*hypervisorlaunchtype\s+(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (current.Success && current.Groups[1].Value.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!_settings.BcdBackups.Any(backup => IsHypervisorBackup(backup)))
        {
            _settings.BcdBackups.Add(new BcdBackupSetting
            {
                Category = Category,
                Name = HypervisorLaunchType,
                Value = current.Success ? current.Groups[1].Value : "",
                HadValue = current.Success
            });
        }
        if (!_settings.Save())
        {
            throw new IOException("BCD 원본 값을 저장하지 못해 변경하지 않았습니다.");
        }
        if (!SystemTweakHelpers.RunPowerShell($"bcdedit /set '{{current}}' {HypervisorLaunchType} off; exit $LASTEXITCODE"))
        {
            throw new InvalidOperationException("하이퍼바이저 시작 설정을 끄지 못했습니다.");
        }
    }

    private void Restore()
    {
        SystemTweakHelpers.RestoreRegistryValues(_settings, Category);
        foreach (var backup in _settings.BcdBackups.Where(IsHypervisorBackup).ToArray())
        {
            var command = backup.HadValue
                ? $"bcdedit /set '{{current}}' {backup.Name} {backup.Value}; exit $LASTEXITCODE"
                : $"bcdedit /deletevalue '{{current}}' {backup.Name}; exit $LASTEXITCODE";
            if (!SystemTweakHelpers.RunPowerShell(command))
            {
                throw new InvalidOperationException("하이퍼바이저 시작 설정 원본을 복원하지 못했습니다.");
            }

            _settings.BcdBackups.Remove(backup);
            _settings.Save();
        }
    }

    private static bool IsHypervisorBackup(BcdBackupSetting backup)
    {
        return backup.Category.Equals(Category, StringComparison.OrdinalIgnoreCase) &&
               backup.Name.Equals(HypervisorLaunchType, StringComparison.OrdinalIgnoreCase);
    }
}
