namespace PubgLatencyOptimizer.Tests;

public sealed class StartupTests
{
    [Fact]
    public void FirstStartShowsTheDashboardAndWritesNothing()
    {
        TestEnvironment.ResetDataFolder();
        ApplicationConfiguration.Initialize();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        Assert.StartsWith("nortalio 배그 최적화 · 공용 배포판 v", form.Text);
        var dashboard = form.Controls.OfType<ModernDashboardView>().Single();
        Assert.False(dashboard.MainToggle.Checked);
        Assert.False(File.Exists(AppSettings.FilePath));
    }
}
