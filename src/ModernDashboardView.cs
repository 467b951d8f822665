/*
 * Builds the main dashboard as a one-column table with five rows: header, status card, "빠른 도구"
 * caption, a 2x2 grid of action buttons, and footer links. The interactive controls are exposed as
 * properties so other code can set their text and handle their events. Construction order matters:
 * `_statusCard` and `_root` must exist before `UpdateScrollableMinimum` and `SetStatusTone` run at
 * the end of the constructor. `SetStatusTone` recolours the card and labels for a `DashboardTone`.
 * `IsReadyForSelfTest` and `SelfTestDiagnostic` check and report layout rules such as visibility,
 * size, tab order and scroll minimum.
 */
namespace PubgLatencyOptimizer;

internal sealed class ModernDashboardView : UserControl
{
    /// <summary>
    /// Logical minimum scroll size, scaled per DPI through `ModernUiTheme.Scale`;
    /// `IsReadyForSelfTest` fails unless `AutoScrollMinSize` is at least these scaled values.
    /// </summary>
    private const int ScrollableLogicalWidth = 620;
    private const int ScrollableLogicalHeight = 430;
    /// <summary>
    /// Kept as a field because `SetStatusTone` recolours it and `SelfTestDiagnostic` reports its
    /// bounds.
    /// </summary>
    private readonly RoundedCardPanel _statusCard;
    /// <summary>
    /// Kept as a field so `UpdateScrollableMinimum` can pin its `MinimumSize` to the same scaled
    /// size as `AutoScrollMinSize`.
    /// </summary>
    private readonly TableLayoutPanel _root;

    internal Label StatusLabel { get; } = new();
    internal Label DetailLabel { get; } = new();
    /// <summary>
    /// Declared as `CheckBox` but built as `OptimizationToggleButton`; it goes into the right
    /// column of the status card with `TabIndex` 0.
    /// </summary>
    internal CheckBox MainToggle { get; } = new OptimizationToggleButton();
    /// <summary>
    /// This class never places this checkbox in any layout, and it starts hidden and disabled; the
    /// self-test requires `Visible` to stay false.
    /// </summary>
    internal CheckBox VbsToggle { get; } = new CheckBox { Visible = false, Enabled = false };
    internal CheckBox AlwaysOnTopCheck { get; } = new ModernCheckBox();
    /// <summary>
    /// The four action buttons have no initializer and are assigned in the constructor before
    /// `AddAction` places them.
    /// </summary>
    internal DashboardActionButton SystemCheckButton { get; }
    internal DashboardActionButton ReceiptButton { get; }
    internal DashboardActionButton DriverButton { get; }
    internal DashboardActionButton KillListButton { get; }
    internal LinkLabel CreditLink { get; } = new();
    internal LinkLabel HelpLink { get; } = new();

    internal ModernDashboardView(string version)
    {
        // Double buffering with all painting in `WM_PAINT` reduces flicker when the card is
        // repainted on tone changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        Dock = DockStyle.Fill;
        BackColor = ModernUiTheme.Window;
        ForeColor = ModernUiTheme.Foreground;
        // Child controls that do not set their own `Font` inherit this one, for example the link
        // labels and the action grid.
        Font = new Font("Malgun Gothic", 9F);
        Padding = new Padding(18, 14, 18, 10);
        // Scrolling works together with `AutoScrollMinSize` from `UpdateScrollableMinimum`, so a
        // small window scrolls instead of squeezing the rows.
        AutoScroll = true;

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = ModernUiTheme.Window,
            ColumnCount = 1,
            RowCount = 5,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        // The four fixed rows take 52 + 126 + 32 + 32 = 242 px, and the percent row for the action
        // grid gets whatever height remains.
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));

        _root.Controls.Add(BuildHeader(version), 0, 0);

        // Must be assigned here, before `SetStatusTone` at the end of the constructor, which
        // writes to `_statusCard`.
        _statusCard = BuildStatusCard();
        _root.Controls.Add(_statusCard, 0, 1);
        var toolsHeader = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        toolsHeader.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "빠른 도구",
            ForeColor = ModernUiTheme.Foreground,
            Font = new Font("Malgun Gothic", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft
        });
        _root.Controls.Add(toolsHeader, 0, 2);

        SystemCheckButton = new DashboardActionButton("시스템 점검", "게임 환경과 적용 상태를 확인합니다.", DashboardActionIcon.SystemCheck);
        ReceiptButton = new DashboardActionButton("최적화 내역 보기", "적용·유지·복원 항목을 확인합니다.", DashboardActionIcon.Receipt);
        DriverButton = new DashboardActionButton("지연 드라이버 검사", "게임 중 드라이버 지연을 60초 확인합니다.", DashboardActionIcon.Driver);
        // This button reuses the `Receipt` icon rather than a dedicated one.
        KillListButton = new DashboardActionButton("게임 중 종료할 앱", "게임 시작 시 종료할 앱을 직접 고릅니다.", DashboardActionIcon.Receipt);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Margin = new Padding(0, 6, 0, 2),
            Padding = Padding.Empty,
            BackColor = Color.Transparent
        };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        // Each inner edge gets a 5 px margin, so adjacent buttons are 10 px apart and outer edges
        // stay flush. Tab indexes 1–4 follow reading order and match the values the self-test
        // expects.
        AddAction(actions, SystemCheckButton, 0, 0, new Padding(0, 0, 5, 5), 1);
        AddAction(actions, ReceiptButton, 1, 0, new Padding(5, 0, 0, 5), 2);
        AddAction(actions, DriverButton, 0, 1, new Padding(0, 5, 5, 0), 3);
        AddAction(actions, KillListButton, 1, 1, new Padding(5, 5, 0, 0), 4);
        _root.Controls.Add(actions, 0, 3);
        _root.Controls.Add(BuildFooter(), 0, 4);
        Controls.Add(_root);
        // Runs before the handle exists; it runs again in `OnHandleCreated` and after DPI changes,
        // so this value is only the first one.
        UpdateScrollableMinimum();
        // `Neutral` matches no named arm in the tone switches, so the card starts with the default
        // blue accent, the `Surface` fill and the `Outline` border.
        SetStatusTone(DashboardTone.Neutral);
    }

    /// <summary>
    /// All ten listed controls must have a parent, report `Visible` (false while any ancestor is
    /// hidden), be at least 24x20 px and lie fully inside this view's client area. Tab order must
    /// run 0–7, the credit text must fit its link, the scroll minimum must hold, the hidden VBS
    /// toggle must stay hidden, and the button captions must keep the listed substrings.
    /// </summary>
    internal bool IsReadyForSelfTest =>
        new Control[] { StatusLabel, DetailLabel, MainToggle, AlwaysOnTopCheck, SystemCheckButton, ReceiptButton, DriverButton, KillListButton, CreditLink, HelpLink }
            .All(control => control.Parent is not null && control.Visible && control.Width >= 24 && control.Height >= 20 && IsInsideView(control))
        && MainToggle.TabIndex == 0
        && SystemCheckButton.TabIndex == 1
        && ReceiptButton.TabIndex == 2
        && DriverButton.TabIndex == 3
        && KillListButton.TabIndex == 4
        && AlwaysOnTopCheck.TabIndex == 5
        && AlwaysOnTopCheck.Height <= SystemCheckButton.Height
        && CreditLink.TabIndex == 6
        && HelpLink.TabIndex == 7
        && CreditLink.Text == "gaon.example"
        && TextRenderer.MeasureText(CreditLink.Text, CreditLink.Font).Width <= CreditLink.ClientSize.Width
        && AutoScrollMinSize.Width >= ModernUiTheme.Scale(this, ScrollableLogicalWidth)
        && AutoScrollMinSize.Height >= ModernUiTheme.Scale(this, ScrollableLogicalHeight)
        && !VbsToggle.Visible
        && SystemCheckButton.Text.Contains("시스템 점검", StringComparison.Ordinal)
        && ReceiptButton.Text.Contains("최적화 내역", StringComparison.Ordinal)
        && DriverButton.Text.Contains("지연 드라이버", StringComparison.Ordinal)
        && KillListButton.Text.Contains("종료할 앱", StringComparison.Ordinal);

    /// <summary>
    /// Snapshot of sizes, DPI, scroll state and control bounds, giving the numbers needed to see
    /// which `IsReadyForSelfTest` condition failed.
    /// </summary>
    internal string SelfTestDiagnostic =>
        $"View={ClientSize.Width}x{ClientSize.Height}, Dpi={DeviceDpi}, " +
        $"AutoScroll={AutoScrollPosition}/{AutoScrollMinSize}, " +
        $"Status={_statusCard.Bounds}, Actions={SystemCheckButton.Bounds}/{ReceiptButton.Bounds}/{DriverButton.Bounds}/{KillListButton.Bounds}, Credit={CreditLink.Bounds}, Help={HelpLink.Bounds}, " +
        $"CreditText={TextRenderer.MeasureText(CreditLink.Text, CreditLink.Font).Width}px, " +
        $"Controls={DescribeRequiredControls()}";

    /// <summary>
    /// Uses the same ten controls in the same order as `IsReadyForSelfTest`; adding a required
    /// control means updating both lists.
    /// </summary>
    private string DescribeRequiredControls()
    {
        Control[] controls = { StatusLabel, DetailLabel, MainToggle, AlwaysOnTopCheck, SystemCheckButton, ReceiptButton, DriverButton, KillListButton, CreditLink, HelpLink };
        // Each entry reads type:visible/widthxheight/inside=bool, joined by semicolons.
        return string.Join(";", controls.Select(control => $"{control.GetType().Name}:{control.Visible}/{control.Width}x{control.Height}/inside={IsInsideView(control)}"));
    }

    /// <summary>
    /// Compares screen rectangles, so nesting depth does not matter. A control pushed partly
    /// outside the visible client area, for example by scrolling, returns false. Edges that touch
    /// still count as inside.
    /// </summary>
    private bool IsInsideView(Control control)
    {
        Rectangle controlBounds = control.RectangleToScreen(control.ClientRectangle);
        return RectangleToScreen(ClientRectangle).Contains(controlBounds);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Recomputes after the handle exists, when `DeviceDpi` reflects the real monitor.
        UpdateScrollableMinimum();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // After a DPI move the logical minimum is rescaled; `Invalidate(true)` repaints child
        // controls as well.
        UpdateScrollableMinimum();
        Invalidate(true);
    }

    /// <summary>
    /// Setting `AutoScrollMinSize` alone would let the docked `_root` shrink with the window.
    /// Giving it the same `MinimumSize` keeps the layout at full size and lets the view scroll.
    /// </summary>
    private void UpdateScrollableMinimum()
    {
        var minimum = new Size(ModernUiTheme.Scale(this, ScrollableLogicalWidth), ModernUiTheme.Scale(this, ScrollableLogicalHeight));
        AutoScrollMinSize = minimum;
        _root.MinimumSize = minimum;
    }

    /// <summary>
    /// Works in two passes. First it sets the accent, border and base label colours. Then, in high
    /// contrast, the labels switch to system colours while `FillColor` is left untouched. Otherwise
    /// the labels, fill and border are all replaced per tone. Example: `Warning` outside high
    /// contrast gives a `Warning` accent, fill (43,31,12), border (133,77,14) and a `Warning`
    /// status label.
    /// </summary>
    internal void SetStatusTone(DashboardTone tone)
    {
        Color color = tone switch
        {
            DashboardTone.Ready => ModernUiTheme.Ready,
            DashboardTone.Game => ModernUiTheme.Game,
            DashboardTone.Warning => ModernUiTheme.Warning,
            DashboardTone.Error => ModernUiTheme.Danger,
            DashboardTone.Off => ModernUiTheme.Dim,
            DashboardTone.Busy => ModernUiTheme.Accent,
            _ => Color.FromArgb(96, 165, 250)
        };
        _statusCard.AccentColor = color;
        // This border survives only in high-contrast mode; the non-high-contrast branch overwrites
        // it below.
        _statusCard.BorderColor = tone == DashboardTone.Warning ? Color.FromArgb(111, 77, 25) : ModernUiTheme.Outline;
        StatusLabel.ForeColor = tone == DashboardTone.Warning ? ModernUiTheme.Warning : ModernUiTheme.Foreground;
        DetailLabel.ForeColor = ModernUiTheme.Secondary;
        // High-contrast mode uses system text colours so the labels follow the user's contrast
        // scheme instead of fixed RGB values.
        if (SystemInformation.HighContrast)
        {
            StatusLabel.ForeColor = SystemColors.WindowText;
            DetailLabel.ForeColor = SystemColors.GrayText;
        }
        else
        {
            // Replaces the foreground set just above; each tone gets its own status colour, and
            // unlisted tones such as `Neutral` get (203,213,225).
            StatusLabel.ForeColor = tone switch
            {
                DashboardTone.Ready => Color.FromArgb(74, 222, 128),
                DashboardTone.Game => ModernUiTheme.Game,
                DashboardTone.Warning => ModernUiTheme.Warning,
                DashboardTone.Error => Color.FromArgb(251, 113, 133),
                DashboardTone.Off => Color.FromArgb(148, 163, 184),
                DashboardTone.Busy => Color.FromArgb(96, 165, 250),
                _ => Color.FromArgb(203, 213, 225)
            };
            // `Ready` and `Game` get a light green detail text to match their dark green fill; all
            // other tones keep the secondary colour.
            DetailLabel.ForeColor = tone is DashboardTone.Ready or DashboardTone.Game ? Color.FromArgb(187, 247, 208) : ModernUiTheme.Secondary;
            if (tone == DashboardTone.Game)
            {
                _statusCard.AccentColor = ModernUiTheme.Game;
            }
            // `Off` is not listed here, so it falls back to `Surface` like `Neutral`, while its
            // border still differs below.
            _statusCard.FillColor = tone switch
            {
                DashboardTone.Ready => Color.FromArgb(12, 39, 35),
                DashboardTone.Game => Color.FromArgb(12, 39, 35),
                DashboardTone.Warning => Color.FromArgb(43, 31, 12),
                DashboardTone.Error => Color.FromArgb(49, 17, 29),
                DashboardTone.Busy => Color.FromArgb(13, 29, 58),
                _ => ModernUiTheme.Surface
            };
            _statusCard.BorderColor = tone switch
            {
                DashboardTone.Ready => Color.FromArgb(22, 101, 52),
                DashboardTone.Game => Color.FromArgb(22, 101, 52),
                DashboardTone.Warning => Color.FromArgb(133, 77, 14),
                DashboardTone.Error => Color.FromArgb(159, 18, 57),
                DashboardTone.Off => Color.FromArgb(71, 85, 105),
                DashboardTone.Busy => Color.FromArgb(29, 78, 216),
                _ => ModernUiTheme.Outline
            };
        }
        // Requests a repaint so the new accent, fill and border colours appear.
        _statusCard.Invalidate();
    }

    /// <summary>
    /// The title column stretches and a 102 px column holds the always-on-top checkbox.
    /// </summary>
    private Control BuildHeader(string version)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var title = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        title.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
        title.RowStyles.Add(new RowStyle(SizeType.Absolute, 19F));
        title.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "배그 최적화",
            ForeColor = ModernUiTheme.Foreground,
            Font = new Font("Malgun Gothic", 14F, FontStyle.Bold),
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 0);
        // Replaces the title text set in the initializer just above, so this is the caption users
        // see.
        title.GetControlFromPosition(0, 0).Text = "가온 배그 최적화";
        // The subtitle shows the version passed to the constructor, for example `version` "1.2"
        // renders "공용판 · v1.2".
        title.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = $"공용판 · v{version}",
            ForeColor = ModernUiTheme.Dim,
            Font = new Font("Malgun Gothic", 8F),
            TextAlign = ContentAlignment.TopLeft
        }, 0, 1);
        layout.Controls.Add(title, 0, 0);
        // `AutoSize` is off and the checkbox docks to fill the 102 px cell, so its height comes
        // from the header row. The self-test requires it to be no taller than `SystemCheckButton`.
        AlwaysOnTopCheck.AutoSize = false;
        AlwaysOnTopCheck.Dock = DockStyle.Fill;
        AlwaysOnTopCheck.Text = "항상 위";
        AlwaysOnTopCheck.ForeColor = ModernUiTheme.Secondary;
        AlwaysOnTopCheck.CheckAlign = ContentAlignment.MiddleLeft;
        AlwaysOnTopCheck.TextAlign = ContentAlignment.MiddleLeft;
        AlwaysOnTopCheck.Padding = Padding.Empty;
        AlwaysOnTopCheck.Cursor = Cursors.Hand;
        AlwaysOnTopCheck.TabIndex = 5;
        AlwaysOnTopCheck.AccessibleName = "항상 위";
        layout.Controls.Add(AlwaysOnTopCheck, 1, 0);
        return layout;
    }

    /// <summary>
    /// Splits the card 63/37 between a three-row text stack (caption 21 px, status 35 px, detail
    /// taking the rest) and `MainToggle`. The left `Padding` of 22 px is wider than the right.
    /// </summary>
    private RoundedCardPanel BuildStatusCard()
    {
        var card = new RoundedCardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 4),
            Padding = new Padding(22, 12, 16, 12),
            ShowAccent = true,
            AccessibleName = "최적화 상태"
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));

        var textPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        textPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F));
        textPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));
        textPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        textPanel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "최적화 상태",
            ForeColor = Color.FromArgb(96, 165, 250),
            Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        StatusLabel.Dock = DockStyle.Fill;
        StatusLabel.AutoSize = false;
        StatusLabel.Text = "● 상태 확인 중";
        StatusLabel.ForeColor = ModernUiTheme.Foreground;
        StatusLabel.Font = new Font("Malgun Gothic", 13F, FontStyle.Bold);
        StatusLabel.TextAlign = ContentAlignment.MiddleLeft;
        // Long status text is cut with an ellipsis instead of wrapping, because the status row is
        // fixed at 35 px.
        StatusLabel.AutoEllipsis = true;
        textPanel.Controls.Add(StatusLabel, 0, 1);
        DetailLabel.Dock = DockStyle.Fill;
        DetailLabel.AutoSize = false;
        DetailLabel.Text = "저장된 최적화 상태를 확인하고 있습니다.";
        DetailLabel.ForeColor = ModernUiTheme.Secondary;
        DetailLabel.Font = new Font("Malgun Gothic", 8.2F);
        DetailLabel.TextAlign = ContentAlignment.TopLeft;
        DetailLabel.AutoEllipsis = true;
        DetailLabel.Cursor = Cursors.Hand;
        textPanel.Controls.Add(DetailLabel, 0, 2);
        MainToggle.Dock = DockStyle.Fill;
        MainToggle.Margin = new Padding(10, 8, 0, 8);
        // Tab index 0 makes the main toggle the first control reached by keyboard, as the
        // self-test requires.
        MainToggle.TabIndex = 0;

        layout.Controls.Add(textPanel, 0, 0);
        layout.Controls.Add(MainToggle, 1, 0);
        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Three columns: a 92 px author caption, the credit link filling the middle, and a 54 px help
    /// link aligned right.
    /// </summary>
    private Control BuildFooter()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var links = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.Transparent
        };
        links.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        links.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        links.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
        links.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        links.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "만든이 가온 ·",
            ForeColor = ModernUiTheme.Secondary,
            Font = new Font("Malgun Gothic", 8F),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        CreditLink.Dock = DockStyle.Fill;
        // The self-test compares this exact text and requires its measured width to fit the link's
        // client width, so changing it affects both checks.
        CreditLink.Text = "gaon.example";
        // The clickable area spans the whole text, with its length taken from the text assigned on
        // the line above.
        CreditLink.LinkArea = new LinkArea(0, CreditLink.Text.Length);
        CreditLink.LinkColor = Color.FromArgb(96, 165, 250);
        CreditLink.ActiveLinkColor = Color.FromArgb(147, 197, 253);
        CreditLink.VisitedLinkColor = Color.FromArgb(96, 165, 250);
        CreditLink.TextAlign = ContentAlignment.MiddleLeft;
        CreditLink.TabIndex = 6;
        CreditLink.AccessibleName = "가온 홈페이지";
        links.Controls.Add(CreditLink, 1, 0);
        HelpLink.Dock = DockStyle.Fill;
        HelpLink.Text = "도움말";
        HelpLink.LinkArea = new LinkArea(0, HelpLink.Text.Length);
        HelpLink.LinkColor = Color.FromArgb(96, 165, 250);
        HelpLink.ActiveLinkColor = Color.FromArgb(147, 197, 253);
        HelpLink.VisitedLinkColor = Color.FromArgb(96, 165, 250);
        HelpLink.TextAlign = ContentAlignment.MiddleRight;
        HelpLink.TabIndex = 7;
        HelpLink.AccessibleName = "도움말";
        links.Controls.Add(HelpLink, 2, 0);

        layout.Controls.Add(links, 0, 0);
        return layout;
    }


    /// <summary>
    /// Docks the button into the given grid cell with its margin and tab index, applying the same
    /// settings to all four action buttons.
    /// </summary>
    private static void AddAction(TableLayoutPanel layout, DashboardActionButton button, int column, int row, Padding margin, int tabIndex)
    {
        button.Dock = DockStyle.Fill;
        button.Margin = margin;
        button.TabIndex = tabIndex;
        layout.Controls.Add(button, column, row);
    }
}
