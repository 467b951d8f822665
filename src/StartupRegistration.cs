namespace PubgLatencyOptimizer;

/// <summary>
/// The logon task that starts this program with highest privileges and its logon argument. The
/// public build never registers it; every full apply removes one an older build left.
/// </summary>
internal static class StartupRegistration
{
    private const string TaskName = "PubgLatencyOptimizerPublic";
    private const string AutoStartArgument = "--autostart";

    private sealed class TaskState
    {
        public bool Owned { get; set; }
        public bool HasAutoStartArgument { get; set; }
        public bool HighestRunLevel { get; set; }
        public bool LogonTrigger { get; set; }
    }

    private static string ExecutablePath => typeof(StartupRegistration).Assembly.Location;

    /// <summary>
    /// true registers the task and checks it; false removes the task when it runs this program.
    /// </summary>
    public static bool Apply(bool enabled)
    {
        if (!enabled)
        {
            if (!TryQuery(out var task))
            {
                return false;
            }
            return task is not { Owned: true } ||
                SystemTweakHelpers.RunPowerShell($"Unregister-ScheduledTask -TaskName '{TaskName}' -Confirm:$false -ErrorAction Stop");
        }

        var registered = SystemTweakHelpers.RunPowerShell(string.Join(Environment.NewLine,
            $"$action = New-ScheduledTaskAction -Execute '{ExecutablePath.Replace("'", "''")}' -Argument '{AutoStartArgument}'",
            "$user = \"$env:USERDOMAIN\\$env:USERNAME\"",
            "$trigger = New-ScheduledTaskTrigger -AtLogOn -User $user",
            "$principal = New-ScheduledTaskPrincipal -UserId $user -LogonType Interactive -RunLevel Highest",
            $"Register-ScheduledTask -TaskName '{TaskName}' -Action $action -Trigger $trigger -Principal $principal -Force -ErrorAction Stop | Out-Null"));
        return registered && IsRegistered();
    }

    public static bool IsRegistered()
    {
        return TryQuery(out var task) &&
            task is { Owned: true, HasAutoStartArgument: true, HighestRunLevel: true, LogonTrigger: true };
    }

    /// <summary>
    /// false when the task list could not be read. hasLegacyArgument: a task of this program with
    /// the logon argument is still registered.
    /// </summary>
    public static bool TryHasOwnedLegacyRegistration(out bool hasLegacyArgument)
    {
        hasLegacyArgument = false;
        if (!TryQuery(out var task))
        {
            return false;
        }

        hasLegacyArgument = task is { Owned: true, HasAutoStartArgument: true };
        return true;
    }

    /// <summary>
    /// task is null when no task has this name. A task counts as owned when one of its actions
    /// starts this program's executable.
    /// </summary>
    private static bool TryQuery(out TaskState? task)
    {
        task = null;
        var (succeeded, output) = SystemTweakHelpers.RunPowerShellCapture(string.Join(Environment.NewLine,
            $"try {{ $task = Get-ScheduledTask -TaskName '{TaskName}' -ErrorAction Stop }}",
            "catch { if ($_.CategoryInfo.Category -eq 'ObjectNotFound') { exit 0 }; exit 1 }",
            "foreach ($action in $task.Actions) { 'ACTION|' + $action.Execute + '|' + $action.Arguments }",
            "'RUNLEVEL|' + $task.Principal.RunLevel",
            "foreach ($trigger in $task.Triggers) { 'TRIGGER|' + $trigger.CimClass.CimClassName }"));
        if (!succeeded)
        {
            return false;
        }

        var programName = FileNameOf(ExecutablePath);
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Trim().Split('|');
            task ??= new TaskState();
            switch (fields[0])
            {
                case "ACTION" when fields.Length >= 3 &&
                                   FileNameOf(fields[1].Trim('"')).Equals(programName, StringComparison.OrdinalIgnoreCase):
                    task.Owned = true;
                    task.HasAutoStartArgument |= fields[2].IndexOf(AutoStartArgument, StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                case "RUNLEVEL" when fields.Length >= 2:
                    task.HighestRunLevel = fields[1].Equals("Highest", StringComparison.OrdinalIgnoreCase);
                    break;
                case "TRIGGER" when fields.Length >= 2:
                    task.LogonTrigger |= fields[1].Equals("MSFT_TaskLogonTrigger", StringComparison.OrdinalIgnoreCase);
                    break;
            }
        }
        return true;
    }

    // Task actions hold Windows paths; Path.GetFileName does not split '\' everywhere.
    private static string FileNameOf(string path)
    {
        return path.Substring(path.LastIndexOfAny(['\\', '/']) + 1);
    }
}
