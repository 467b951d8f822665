/*
 * Builds a resizable help window whose read-only text is put together once, in the constructor.
 * That text has fixed usage lines, then the list that OptimizationVerifier.DescribeCheckedScope
 * produces for a settings object with the main toggles on, then the notes on restoring. The window
 * has only the text, a spacer and a close button.
 */
namespace PubgLatencyOptimizer;

/// <summary>
/// How to use the program and what it really changes, in the wording of the dashboard tooltips,
/// the first-apply notice and the recovery dialog. One instance is kept by the main window.
/// </summary>
internal sealed class HelpForm : Form
{
    public HelpForm()
    {
        Text = "도움말";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        // Kept off the taskbar and without minimize or maximize buttons, so it behaves as a
        // dialog.
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ModernUiTheme.Window;
        ForeColor = ModernUiTheme.Foreground;
        Font = new Font("Malgun Gothic", 9F);
        // Every size passes through ModernUiTheme.Scale with this form, so the 520 by 460 base
        // layout is scaled by that helper.
        ClientSize = new Size(ModernUiTheme.Scale(this, 520), ModernUiTheme.Scale(this, 460));
        MinimumSize = new Size(ModernUiTheme.Scale(this, 360), ModernUiTheme.Scale(this, 300));
        Padding = new Padding(ModernUiTheme.Scale(this, 14));

        var text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = ModernUiTheme.Surface,
            ForeColor = ModernUiTheme.Foreground,
            TabStop = false,
            Text = BuildText()
        };
        var closeButton = new Button
        {
            Dock = DockStyle.Bottom,
            Height = ModernUiTheme.Scale(this, 34),
            Text = "닫기",
            FlatStyle = FlatStyle.Flat,
            BackColor = ModernUiTheme.Surface,
            ForeColor = ModernUiTheme.Foreground,
            Cursor = Cursors.Hand
        };
        closeButton.FlatAppearance.BorderColor = ModernUiTheme.Outline;
        closeButton.Click += (_, _) => Close();
        var gap = new Panel { Dock = DockStyle.Bottom, Height = ModernUiTheme.Scale(this, 10) };
        // Docking runs from the last added control backward. The close button therefore takes the
        // bottom edge first, the gap sits above it, and the text box fills what remains; if the
        // text box were added last, it would fill the whole client area.
        Controls.Add(text);
        Controls.Add(gap);
        Controls.Add(closeButton);
        // Pressing Escape clicks the close button, which closes the form.
        CancelButton = closeButton;
    }

    private static string BuildText()
    {
        // The scope list is the one the first-apply notice shows.
        var scope = OptimizationVerifier.DescribeCheckedScope(new AppSettings
        {
            PingOptimizeEnabled = true,
            InputLagOptimizeEnabled = true,
            RuntimeBoosterEnabled = BuildProfile.EnableRuntimeBooster
        });
        // The spread inserts one bullet per scope item; an empty scope leaves its heading with no
        // bullets under it.
        string[] lines =
        [
            "■ 사용 방법",
            "· 전체 최적화 ON: 호환되는 Windows·유선 네트워크·NVIDIA PUBG 설정을 적용합니다. 사용자가 직접 고른 앱만 게임 시작 시 한 번 종료합니다. 처음 켤 때 변경할 항목을 보여주고 확인을 받습니다.",
            "· 전체 최적화 OFF: 저장된 원본으로 원래 설정을 복원합니다.",
            "· 시스템 점검: 화면·네트워크·저장장치와 최적화 적용 상태를 읽기 전용으로 확인합니다.",
            "· 최적화 내역 보기: 변경·유지·복원 상태와 적용 전·현재 값을 HTML 표로 보여줍니다.",
            "· 지연 드라이버 검사: 게임 중 60초 동안 드라이버 처리 지연을 관찰합니다. 한 번의 측정만으로 드라이버·장치 설정을 바꿀 필요는 없습니다.",
            "· 게임 중 종료할 앱: 게임 시작 시 종료할 앱을 사용자가 직접 선택합니다.",
            "· 복구 모드: 저장된 원본으로 이 프로그램이 변경한 시스템 설정만 되돌립니다. 종료할 앱 목록과 오류 로그는 그대로 유지합니다.",
            "· 창 닫기: 창을 닫아도 최적화는 계속 작동합니다. 예는 트레이로 숨기기, 아니오는 프로그램 종료입니다. 트레이 아이콘 메뉴에서 창 열기, 게임 세션 기록, 최근 지연 드라이버 검사 결과, 종료를 고를 수 있습니다.",
            "· 도움말은 F1 키로도 열 수 있습니다.",
            "",
            "■ 실제로 변경하는 항목 (전체 최적화 ON)",
            .. scope.Select(item => "· " + item),
            "",
            "■ 원본과 복원",
            "· 변경 전 원본은 저장되며, 전체 최적화를 OFF로 하거나 복구 모드에서 그대로 되돌릴 수 있습니다.",
            "· PUBG 실행 중에는 시스템 설정 변경을 보류하고, 게임 종료 후 보류된 최적화를 적용합니다.",
            "· 재부팅이 필요한 항목은 Windows를 한 번 재시작하면 반영됩니다."
        ];
        // A multiline TextBox breaks lines on CRLF, which is why the lines are joined with \r\n
        // rather than \n.
        return string.Join("\r\n", lines);
    }
}
