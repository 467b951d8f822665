namespace PubgLatencyOptimizer;

/// <summary>
/// Adds no Defender exclusion. Either direction removes the exclusions older builds added and
/// recorded in DefenderExclusions, then empties that journal.
/// </summary>
internal sealed class DefenderOptimizer
{
    private readonly AppSettings _settings;

    public DefenderOptimizer(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// false when the Defender preferences could not be read.
    /// </summary>
    public static bool TryQueryExclusion(string path, out bool exists)
    {
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(
            $"@((Get-MpPreference -ErrorAction Stop).ExclusionPath) -contains '{path.Replace("'", "''")}'");
        exists = output.Trim().Equals("True", StringComparison.OrdinalIgnoreCase);
        return succeeded;
    }

    public void Apply(bool enabled, Func<bool>? shouldAbort)
    {
        foreach (var path in _settings.DefenderExclusions.ToArray())
        {
            if (shouldAbort?.Invoke() == true)
            {
                return;
            }
            if (!SystemTweakHelpers.RunPowerShell(
                    $"Remove-MpPreference -ExclusionPath '{path.Replace("'", "''")}' -ErrorAction Stop"))
            {
                throw new InvalidOperationException("구버전 Defender 예외를 원복하지 못했습니다.");
            }

            _settings.DefenderExclusions.Remove(path);
            _settings.Save();
        }
    }
}
