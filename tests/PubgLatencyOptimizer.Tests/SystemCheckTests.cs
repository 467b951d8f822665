using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace PubgLatencyOptimizer.Tests;

public sealed class SystemCheckTests
{
    private const string PubgUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 578080";

    [Fact]
    public void ManualCheckBuildsTheStagedReportFromThisMachine()
    {
        TestEnvironment.ResetDataFolder();
        var gameFolder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "PUBG")).FullName;
        using (var key = Registry.LocalMachine.CreateSubKey(PubgUninstallKey))
            key.SetValue("InstallLocation", gameFolder);
        try
        {
            var issues = SystemCheck.Run(null);

            var result = SystemCheck.LastDetailedResult;
            Assert.NotNull(issues);
            Assert.NotNull(result);
            Assert.Equal(["display", "storage", "network"], result.Stages.Select(stage => stage.Key));
            Assert.Equal(result.LegacyIssues, issues);
            var storage = result.Stages.Single(stage => stage.Key == "storage");
            Assert.Contains(storage.Status, new[] { SystemCheckStatus.Normal, SystemCheckStatus.Warning });
            Assert.StartsWith("여유 공간 ", storage.Summary);

            var html = DiagnosticHtmlReport.BuildSystemCheck(DateTime.Now, result, null);
            Assert.Contains("system-check-list", html);
            foreach (var stage in result.Stages)
            {
                Assert.Contains(stage.Name, html);
                Assert.Contains(stage.Summary, html);
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(PubgUninstallKey, false);
        }
    }

    [Fact]
    public void StageStatusesFollowWhatWasRead()
    {
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.DisplayStage(144, 144, 1920, 1080).Status);
        var slowDisplay = SystemCheck.DisplayStage(60, 144, 1920, 1080);
        Assert.Equal(SystemCheckStatus.Warning, slowDisplay.Status);
        Assert.Contains("최대 144Hz", Assert.Single(slowDisplay.Findings));

        Assert.Equal(SystemCheckStatus.NotApplicable, SystemCheck.StorageStage(null, DriveType.Unknown, 0, 0).Status);
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.StorageStage("C:\\PUBG", DriveType.Fixed, 200L << 30, 500L << 30).Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.StorageStage("C:\\PUBG", DriveType.Fixed, 5L << 30, 500L << 30).Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.StorageStage("E:\\PUBG", DriveType.Removable, 200L << 30, 500L << 30).Status);

        Assert.Equal(SystemCheckStatus.NotApplicable, SystemCheck.NetworkStage(null, NetworkInterfaceType.Unknown, null).Status);
        Assert.Equal(SystemCheckStatus.Normal, SystemCheck.NetworkStage("이더넷", NetworkInterfaceType.Ethernet, "192.168.0.1").Status);
        Assert.Equal(SystemCheckStatus.Warning, SystemCheck.NetworkStage("Wi-Fi", NetworkInterfaceType.Wireless80211, "192.168.0.1").Status);
    }

    [Fact]
    public void UnreadableStageIsUnavailableAndLogsItsCause()
    {
        TestEnvironment.ResetDataFolder();

        var stage = SystemCheck.ReadStage("display", "화면 주사율", "화면 주사율을 확인하지 못했습니다.",
            () => throw new InvalidOperationException("모드 조회 실패"));

        Assert.Equal(SystemCheckStatus.Unavailable, stage.Status);
        Assert.Contains("화면 주사율", Assert.Single(new SystemCheckResult([stage]).LegacyIssues));
        var log = File.ReadAllText(Path.Combine(AppSettings.DirectoryPath, "errors.log"));
        Assert.Contains("시스템 점검 확인 불가: 화면 주사율", log);
        Assert.Contains("모드 조회 실패", log);
    }

    [Fact]
    public void AbortedCheckGivesNull()
    {
        Assert.Null(SystemCheck.Run(() => true));
    }

    [Fact]
    public void OpeningTheReceiptRefreshesOnlyTheViewedTime()
    {
        var verification = new OptimizationVerificationResult(1, []) { Items = [], RestoreRecordCount = 0 };
        var html = DiagnosticHtmlReport.BuildOptimizationReceipt(new DateTime(2026, 7, 18, 12, 0, 0), verification);

        var viewed = DiagnosticHtmlReport.RefreshOptimizationViewedAt(html, new DateTime(2026, 7, 19, 14, 23, 45));

        Assert.Contains("id=\"optimization-measured-at\" datetime=\"2026-07-18T12:00:00\"", viewed);
        Assert.Contains("id=\"optimization-viewed-at\" datetime=\"2026-07-19T14:23:45\"", viewed);
        Assert.Throws<InvalidDataException>(() => DiagnosticHtmlReport.RefreshOptimizationViewedAt("<html></html>", DateTime.Now));
    }
}
