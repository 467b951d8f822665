/*
 * Tests the system check end to end and stage by stage. The first test writes an uninstall entry
 * under HKLM that points at a temporary game folder, clicks the dashboard's check button and waits
 * for the HTML report. The other tests call the stage builders and ReadStage directly with fixed
 * inputs, so their statuses do not depend on this machine.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace PubgLatencyOptimizer.Tests;

public sealed class SystemCheckTests
{
    /// <summary>
    /// The test creates this key with an InstallLocation value and deletes it afterwards, and the
    /// report is expected to show that location.
    /// </summary>
    private const string PubgUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 578080";

    [Fact]
    public void CheckButtonWritesTheStagedReportOfThisMachine() => TestEnvironment.OnUiThread(() =>
    {
        TestEnvironment.ResetDataFolder();
        // The folder sits under TestEnvironment.Root, so its path is unique to this run, and
        // finding it in the report shows the registry value was read.
        var gameFolder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "PUBG")).FullName;
        using (var key = Registry.LocalMachine.CreateSubKey(PubgUninstallKey))
            key.SetValue("InstallLocation", gameFolder);
        try
        {
            using var form = new MainForm();
            form.Show();
            Application.DoEvents();
            form.Controls.OfType<ModernDashboardView>().Single().SystemCheckButton.PerformClick();

            // The check finishes in the background, so the loop pumps messages every 50 ms and
            // fails after one minute with no report. The conditional avoids GetFiles throwing
            // before the report folder exists.
            var deadline = DateTime.UtcNow.AddMinutes(1);
            string[] reports;
            while ((reports = Directory.Exists(AppSettings.ReportDirectoryPath)
                       ? Directory.GetFiles(AppSettings.ReportDirectoryPath, "system_check_*.html")
                       : []).Length == 0)
            {
                Assert.True(DateTime.UtcNow < deadline, "no system check report");
                Application.DoEvents();
                Thread.Sleep(50);
            }

            // Assert.Single also requires exactly one report; decoding HTML entities lets the path
            // and labels match as plain text.
            var html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(Assert.Single(reports)));
            Assert.Contains("system-check-list", html);
            Assert.Contains("화면 주사율", html);
            Assert.Contains("여유 공간 ", html);
            Assert.Contains("설치 위치 " + gameFolder, html);
            Assert.Contains("네트워크 연결", html);
        }
        finally
        {
            // With false, deleting a key that is already gone does not throw, so cleanup cannot
            // hide an earlier failure.
            Registry.LocalMachine.DeleteSubKeyTree(PubgUninstallKey, false);
        }
    });

    [Fact]
    public void StageStatusesFollowWhatWasRead()
    {
        // 144 with 144 is normal, while 60 with 144 is a warning whose single finding names the
        // 144Hz maximum.
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.DisplayStage(144, 144, 1920, 1080).Status);
        var slowDisplay = SystemCheck.DisplayStage(60, 144, 1920, 1080);
        Assert.Equal(SystemCheckStatus.Warning, slowDisplay.Status);
        Assert.Contains("최대 144Hz", Assert.Single(slowDisplay.Findings));

        // A null path gives NotApplicable rather than a warning.
        Assert.Equal(SystemCheckStatus.NotApplicable, SystemCheck.StorageStage(null, DriveType.Unknown, 0, 0).Status);
        // 200L << 30 is 200 GiB. Against the same 500 GiB second size, 200 GiB is normal and 5 GiB
        // is a warning, and a removable drive warns even with 200 GiB.
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.StorageStage("C:\\PUBG", DriveType.Fixed, 200L << 30, 500L << 30).Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.StorageStage("C:\\PUBG", DriveType.Fixed, 5L << 30, 500L << 30).Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.StorageStage("E:\\PUBG", DriveType.Removable, 200L << 30, 500L << 30).Status);

        // No adapter gives NotApplicable; Ethernet with a gateway address is normal, and the
        // wireless type is a warning.
        Assert.Equal(SystemCheckStatus.NotApplicable, SystemCheck.NetworkStage(null, NetworkInterfaceType.Unknown, null).Status);
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.NetworkStage("이더넷", NetworkInterfaceType.Ethernet, "192.168.0.1").Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.NetworkStage("Wi-Fi", NetworkInterfaceType.Wireless80211, "192.168.0.1").Status);
    }

    [Fact]
    public void UnreadableStageIsUnavailableAndLogsItsCause()
    {
        TestEnvironment.ResetDataFolder();

        // The read delegate throws, so ReadStage has to catch it, mark the stage Unavailable and
        // log the stage title with the exception message.
        var stage = SystemCheck.ReadStage("display", "화면 주사율", "화면 주사율을 확인하지 못했습니다.",
            () => throw new InvalidOperationException("모드 조회 실패"));

        Assert.Equal(SystemCheckStatus.Unavailable, stage.Status);
        // LegacyIssues holds exactly one entry for the unavailable stage, and that entry names the
        // stage title.
        Assert.Contains("화면 주사율", Assert.Single(new SystemCheckResult([stage]).LegacyIssues));
        // errors.log is in the settings folder that ResetDataFolder deleted, so the file holds
        // only what this test logged.
        var log = File.ReadAllText(Path.Combine(AppSettings.DirectoryPath, "errors.log"));
        Assert.Contains("시스템 점검 확인 불가: 화면 주사율", log);
        Assert.Contains("모드 조회 실패", log);
    }
}
