/*
 * Adds a recovery link to a dashboard footer by taking the help link out of the footer's third
 * column and placing both links side by side in a nested two-column panel. The attach method
 * requires the help link to already sit in a footer table with at least three columns, and it
 * returns the new link, whose click awaits the supplied recovery callback. At each of four display
 * scales, the self-test attaches the link on a hidden form and checks visibility, tab order,
 * accessible name, containment and text fit, then shows a recovery dialog. It finishes with
 * snapshot and restore-record count checks, reporting each failure through an optional callback
 * and returning false if any check fails.
 */
namespace PubgLatencyOptimizer;

internal static class PublicRecoveryMode
{
    /// <summary>
    /// The self-test compares against this name to confirm the control it inspects is the link
    /// attached here.
    /// </summary>
    private const string RecoveryLinkAccessibleName = "복구 모드 열기";

    internal static LinkLabel AttachToDashboard(
        ModernDashboardView dashboard,
        Func<Task> openRecovery)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(openRecovery);

        var existingHelp = dashboard.HelpLink;
        // Column index 2 is resized and then given the nested panel, so the help link's parent
        // must be a table with at least three columns; otherwise this throws before anything is
        // changed.
        if (existingHelp.Parent is not TableLayoutPanel footer ||
            footer.ColumnCount < 3)
        {
            throw new InvalidOperationException(
                "복구 모드 링크를 배치할 대시보드 푸터를 찾지 못했습니다.");
        }

        // In high-contrast mode the colours come from system colours; otherwise fixed RGB values
        // are used. The link area spans the whole text, so every character is clickable.
        var recoveryLink = new LinkLabel
        {
            Dock = DockStyle.Fill,
            Text = "복구 모드",
            LinkArea = new LinkArea(0, "복구 모드".Length),
            LinkColor = SystemInformation.HighContrast
                ? SystemColors.HotTrack
                : Color.FromArgb(96, 165, 250),
            ActiveLinkColor = SystemInformation.HighContrast
                ? SystemColors.Highlight
                : Color.FromArgb(147, 197, 253),
            VisitedLinkColor = SystemInformation.HighContrast
                ? SystemColors.HotTrack
                : Color.FromArgb(96, 165, 250),
            TextAlign = ContentAlignment.MiddleRight,
            TabIndex = 7,
            AccessibleName = RecoveryLinkAccessibleName,
            AccessibleDescription =
                "저장된 원본으로 이 프로그램이 변경한 시스템 설정만 되돌립니다.",
            Margin = Padding.Empty
        };
        // The handler is an async lambda, so the click event returns without waiting for the
        // recovery task to finish.
        recoveryLink.LinkClicked += async (_, _) => await openRecovery();

        // Layout is suspended so the footer is not laid out between the removal and re-adding
        // steps; the finally block resumes it even if a step throws.
        footer.SuspendLayout();
        try
        {
            // Removing the help link frees cell (2, 0), which the nested panel takes over below.
            footer.Controls.Remove(existingHelp);

            footer.ColumnStyles[2].SizeType = SizeType.Absolute;
            // A fixed 142-pixel column split 62/38 gives about 88 pixels to the recovery link and
            // about 54 to the help link.
            footer.ColumnStyles[2].Width = 142f;

            var secondaryActions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                AccessibleName = "도움 및 복구"
            };
            secondaryActions.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 62f));
            secondaryActions.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 38f));
            secondaryActions.RowStyles.Add(
                new RowStyle(SizeType.Percent, 100f));

            // Tab index 7 for recovery and 8 for help make the recovery link come first when
            // tabbing through the nested panel.
            existingHelp.TabIndex = 8;
            existingHelp.Margin = Padding.Empty;
            secondaryActions.Controls.Add(recoveryLink, 0, 0);
            secondaryActions.Controls.Add(existingHelp, 1, 0);
            footer.Controls.Add(secondaryActions, 2, 0);
        }
        finally
        {
            footer.ResumeLayout(performLayout: true);
        }

        return recoveryLink;
    }

    /// <summary>
    /// Runs every scale even after a failure and combines the results with &amp;=, so one failing
    /// scale makes the whole result false while the other scales are still reported.
    /// </summary>
    internal static bool RunUiSelfTest(Action<string>? reportFailure = null)
    {
        ReadOnlySpan<float> scales = [1f, 1.25f, 1.5f, 2f];
        var passed = true;
        foreach (var scale in scales)
        {
            try
            {
                // The form is shown so that handles and layout exist, while zero opacity and no
                // taskbar entry keep it out of sight.
                using var form = new Form
                {
                    ClientSize = new Size(700, 480),
                    ShowInTaskbar = false,
                    Opacity = 0
                };
                using var dashboard = new ModernDashboardView("recovery-self-test");

                form.Controls.Add(dashboard);
                var recoveryLink = AttachToDashboard(dashboard, () => Task.CompletedTask);
                // Scaling is skipped at 1 because scaling by a factor of 1 would change nothing.
                if (scale != 1f)
                {
                    form.Scale(new SizeF(scale, scale));
                }
                form.Show();
                // Pending messages from Show are pumped so that layout and painting have run
                // before anything is measured.
                Application.DoEvents();
                form.PerformLayout();
                dashboard.PerformLayout();
                // Math.Max keeps each bitmap dimension at least 1, because a Bitmap with a zero
                // width or height throws. DrawToBitmap forces the controls to paint.
                using (var bitmap = new Bitmap(
                    Math.Max(1, form.ClientSize.Width),
                    Math.Max(1, form.ClientSize.Height)))
                {
                    form.DrawToBitmap(bitmap, form.ClientRectangle);
                    // Each link passes only if its rendered text width fits within its own client
                    // width at this scale.
                    var textFits =
                        TextRenderer.MeasureText(recoveryLink.Text, recoveryLink.Font).Width <=
                            recoveryLink.ClientSize.Width &&
                        TextRenderer.MeasureText(dashboard.HelpLink.Text, dashboard.HelpLink.Font).Width <=
                            dashboard.HelpLink.ClientSize.Width;
                    var layoutCreated =
                        recoveryLink.Visible &&
                        recoveryLink.Parent is not null &&
                        recoveryLink.AccessibleName == RecoveryLinkAccessibleName &&
                        recoveryLink.TabIndex == 7 &&
                        dashboard.HelpLink.TabIndex == 8 &&
                        IsInsideControl(recoveryLink, dashboard) &&
                        dashboard.HelpLink.Visible &&
                        IsInsideControl(dashboard.HelpLink, dashboard) &&
                        textFits;
                    if (!layoutCreated)
                    {
                        reportFailure?.Invoke(
                            $"Recovery link scale {scale:0.##}: " +
                            $"Link={recoveryLink.Bounds}, Parent={recoveryLink.Parent?.ClientSize}, " +
                            $"Help={dashboard.HelpLink.Bounds}");
                    }
                    passed &= layoutCreated;
                }

                // The dialog gets a snapshot captured from settings with every shown flag set. Its
                // restore callback returns a completed result at once.
                var settings = new AppSettings
                {
                    PingOptimizeEnabled = true,
                    InputLagOptimizeEnabled = true,
                    RuntimeBoosterEnabled = true,
                    HasManagedSystemSettings = true,
                    AppliedVersion = "self-test"
                };
                var snapshot = RecoveryModeSnapshot.Capture(settings, gameRunning: false);
                using var recovery = new RecoveryModeForm(
                    () => snapshot,
                    () => Task.FromResult(new RecoveryOperationResult(
                        RecoveryOutcomeKind.Complete,
                        "자체 검사 복구 완료")));
                if (scale != 1f)
                {
                    recovery.Scale(new SizeF(scale, scale));
                }
                recovery.Opacity = 0;
                recovery.Show();
                Application.DoEvents();
                recovery.PerformLayout();
                using (var bitmap = new Bitmap(
                    Math.Max(1, recovery.ClientSize.Width),
                    Math.Max(1, recovery.ClientSize.Height)))
                {
                    recovery.DrawToBitmap(bitmap, recovery.ClientRectangle);
                    var ready = recovery.IsReadyForSelfTest;
                    if (!ready)
                    {
                        reportFailure?.Invoke(
                            $"Recovery dialog scale {scale:0.##}: " +
                            recovery.SelfTestDiagnostic);
                    }
                    passed &= ready;
                    // Both windows are hidden before the using blocks dispose them at the end of
                    // the iteration.
                    recovery.Hide();
                    form.Hide();
                }
            }
            catch (Exception exception)
            {
                // Any exception at a scale is reported with its full text and fails the test, and
                // the loop continues with the next scale.
                reportFailure?.Invoke($"Recovery UI scale {scale:0.##}: {exception}");
                passed = false;
            }
        }

        // Default settings are expected to have no recovery work. An apply in progress while the
        // game runs is expected to have work and a non-empty target summary.
        var idle = RecoveryModeSnapshot.Capture(new AppSettings(), false, false);
        var running = RecoveryModeSnapshot.Capture(
            new AppSettings { ApplyInProgress = true },
            gameRunning: true,
            legacyStartupCleanupPending: false);
        // Both NVIDIA journals use the same application and profile names, so they can pass the
        // compatibility check below.
        const int profileSchemaVersion = 2;
        const string applicationName = "tslgame.exe";
        const string profileName = "PLAYERUNKNOWN'S BATTLEGROUNDS";
        // The profile journal holds a single DRS setting entry for the preferred P-state id,
        // stored in the default profile location.
        var nvidiaProfile = new NvidiaPubgProfileSnapshot(
            profileSchemaVersion,
            applicationName,
            profileName,
            [new NvidiaDrsSettingSnapshot(
                NvidiaProfileOptimizer.PreferredPStateId,
                0,
                5u,
                0u,
                NvidiaProfileSettingLocation.DefaultProfile,
                false,
                false)]);
        const uint nvidiaPriorPState = 5;
        var nvidiaPState = new NvidiaPreferredPStateSnapshot(
            1,
            applicationName,
            profileName,
            nvidiaPriorPState,
            NvidiaProfileSettingLocation.DefaultProfile,
            false);
        // These four backup entries, one registry, one adapter and two NVIDIA, must count as
        // exactly 3 restore records, and the snapshot must report the same count.
        var recordSettings = new AppSettings
        {
            RegistryBackups = [new RegistryValueBackupSetting()],
            AdapterBackups = [new AdapterPropertyBackupSetting()],
            NvidiaPubgProfileBackup = nvidiaProfile,
            NvidiaPreferredPStateBackup = nvidiaPState
        };
        var nvidiaRecordsSnapshot = RecoveryModeSnapshot.Capture(
            recordSettings,
            gameRunning: false,
            legacyStartupCleanupPending: false);
        var nvidiaRecordCount = recordSettings.CountRestoreRecords();
        // The journals must pass this compatibility check for the record test to pass.
        var nvidiaJournalsCompatible = NvidiaProfileOptimizer.AreCompatibleJournals(
            nvidiaProfile,
            nvidiaPState);
        const int expectedNvidiaRecords = 3;
        var nvidiaRecordsPassed = nvidiaJournalsCompatible &&
            nvidiaRecordCount == expectedNvidiaRecords &&
            nvidiaRecordsSnapshot.RestoreRecordCount == nvidiaRecordCount;
        if (!nvidiaRecordsPassed)
        {
            reportFailure?.Invoke(
                $"Recovery record count mismatch: Settings={nvidiaRecordCount}, " +
                $"Snapshot={nvidiaRecordsSnapshot.RestoreRecordCount}, " +
                $"Expected={expectedNvidiaRecords}");
        }
        // The final result also needs the idle and running snapshot expectations together with the
        // NVIDIA record result.
        passed &= !idle.HasRecoveryWork && running.HasRecoveryWork &&
            running.GameRunning && !string.IsNullOrWhiteSpace(running.TargetSummary) &&
            nvidiaRecordsPassed;
        return passed;
    }

    /// <summary>
    /// Both client rectangles are converted to screen coordinates so controls with different
    /// parents can be compared. Contains requires full containment, so a link clipped at the
    /// dashboard's edge fails.
    /// </summary>
    private static bool IsInsideControl(Control child, Control ancestor)
    {
        var childBounds = child.RectangleToScreen(child.ClientRectangle);
        return ancestor.RectangleToScreen(ancestor.ClientRectangle).Contains(childBounds);
    }
}
