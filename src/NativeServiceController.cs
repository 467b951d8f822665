using System.Runtime.InteropServices;

namespace PubgLatencyOptimizer;

/// <summary>
/// Service state through the Service Control Manager. Only the verifier's service checks use it,
/// and the public build switches those off.
/// </summary>
internal static class NativeServiceController
{
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;

    public static NativeServiceStatus Query(string serviceName)
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
            return NativeServiceStatus.Failed(serviceName, Marshal.GetLastWin32Error());
        try
        {
            var service = OpenService(manager, serviceName, ServiceQueryStatus);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                return error == 1060 ? NativeServiceStatus.Missing(serviceName) : NativeServiceStatus.Failed(serviceName, error);
            }
            try
            {
                if (!QueryServiceStatus(service, out var status))
                    return NativeServiceStatus.Failed(serviceName, Marshal.GetLastWin32Error());
                // SERVICE_STOPPED = 1, SERVICE_RUNNING = 4; pending and paused states stay Unknown.
                var state = status.CurrentState switch
                {
                    1 => NativeServiceState.Stopped,
                    4 => NativeServiceState.Running,
                    _ => NativeServiceState.Unknown
                };
                // Kernel and file system drivers are 0x1/0x2, own and shared processes 0x10/0x20.
                var kind = (status.ServiceType & 0x3) != 0 ? NativeServiceKind.Driver
                    : (status.ServiceType & 0x30) != 0 ? NativeServiceKind.Win32
                    : NativeServiceKind.Unknown;
                return new NativeServiceStatus(serviceName, true, state, kind, status.ServiceType, 0);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
