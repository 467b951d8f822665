/*
 * Checks the main form's first start and how the always-on-top choice carries over to the next
 * start, each on the UI thread with an emptied data folder.
 */
namespace PubgLatencyOptimizer.Tests;

public sealed class StartupTests
{
    [Fact]
    public void FirstStartShowsTheDashboardAndWritesNothing() => TestEnvironment.OnUiThread(() =>
    {
        TestEnvironment.ResetDataFolder();
        ApplicationConfiguration.Initialize();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        Assert.StartsWith("nortalio 배그 최적화 · 공용 배포판 v", form.Text);
        var dashboard = form.Controls.OfType<ModernDashboardView>().Single();
        Assert.False(dashboard.MainToggle.Checked);
        // No settings file after showing the form means a first start, with the main toggle off,
        // writes nothing to disk.
        Assert.False(File.Exists(AppSettings.FilePath));
    });

    [Fact]
    public void AlwaysOnTopIsSavedWhenTickedAndTheNextStartBeginsOnTop() => TestEnvironment.OnUiThread(() =>
    {
        TestEnvironment.ResetDataFolder();
        // The first form is disposed before the second is built, so the second can learn the
        // choice only from the saved settings.
        using (var form = new MainForm())
        {
            form.Show();
            Application.DoEvents();
            form.Controls.OfType<ModernDashboardView>().Single().AlwaysOnTopCheck.Checked = true;
            Assert.True(form.TopMost);
            // Ticking the box must both set TopMost at once and persist AlwaysOnTop without any
            // separate save step.
            Assert.True(AppSettings.Load().AlwaysOnTop);
        }

        using var next = new MainForm();
        next.Show();
        Application.DoEvents();
        Assert.True(next.Controls.OfType<ModernDashboardView>().Single().AlwaysOnTopCheck.Checked);
        Assert.True(next.TopMost);
    });
}
