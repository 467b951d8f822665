/*
 * Builds complete HTML report pages as strings for a system check, an optimization receipt and a
 * driver-latency measurement. Each public builder works out a headline, a tone ("good" or "warn"),
 * a summary line and body markup, then hands them to Page. Page wraps them in one self-contained
 * document with two embedded stylesheets; SimpleReceiptCss comes second, so its rules override the
 * base ones. Optimization items and issues that contain any of four network substrings are dropped
 * before they are counted or shown. Receipt pages carry a viewed-at time element that
 * RefreshOptimizationViewedAt can later replace in place, and RunSelfTest checks sample output for
 * required and forbidden text.
 */
using System.Net;

namespace PubgLatencyOptimizer;

/// <summary>
/// Stateless static builder. The only data it reads beyond its arguments are SimpleReceiptCss,
/// BuildProfile.ManageBackgroundProcesses and AppInfo.ProductName, so every call with the same
/// inputs and build settings returns the same markup.
/// </summary>
internal static class DiagnosticHtmlReport
{
    /// <summary>
    /// Appended after the base stylesheet inside Page, so at equal specificity these rules win.
    /// They give the simple summary grid 4 columns instead of 5 and turn tables into label/value
    /// cards below 760px. The open disclosure label is blanked with font-size:0 and replaced
    /// through ::after. RunSelfTest looks for the exact substring
    /// ".simple-table{width:100%;min-width:0", so rewriting that mobile rule fails the self-test.
    /// </summary>
    private const string SimpleReceiptCss = """
:root{--page:#07111f;--surface:#0d1929;--surface-soft:#101e31;--line:rgba(148,163,184,.18);--text:#f4f7fb;--subtle:#91a3b9;--blue:#63a4ff;--green:#45d6a4;--amber:#f5c45e}
body{background:radial-gradient(circle at 82% -12%,rgba(37,99,235,.13),transparent 34%),var(--page);color:var(--text);font-family:"Segoe UI Variable Text","Pretendard","Apple SD Gothic Neo",sans-serif;line-height:1.62;letter-spacing:-.012em}
main{max-width:1080px;padding:64px 34px 76px}
h1{font-size:34px;line-height:1.25;letter-spacing:-.035em}.meta{display:flex;flex-wrap:wrap;gap:6px;color:var(--subtle);margin:9px 0 32px;font-size:13px}.meta time{color:#c4d1e1;font-variant-numeric:tabular-nums}.meta-separator{color:#51627a}
.hero{margin-top:0;padding:24px 26px;border:0;border-left:3px solid var(--blue);border-radius:0 16px 16px 0;background:linear-gradient(90deg,rgba(59,130,246,.11),rgba(59,130,246,.025))}.hero.good{border-color:var(--green);background:linear-gradient(90deg,rgba(16,185,129,.1),rgba(16,185,129,.02))}.hero.warn{border-color:var(--amber);background:linear-gradient(90deg,rgba(245,158,11,.11),rgba(245,158,11,.02))}.hero h2{font-size:22px;letter-spacing:-.025em}.hero p{color:#c9d5e5;margin-top:7px}
.panel{margin-top:38px;padding:0;border:0;background:transparent}.panel>h2:first-child{margin-top:0}h2{font-size:19px;letter-spacing:-.02em}.empty,.guide{color:#cfe9df}
.verification,.trend,.receipt-empty,.receipt-notes{border:0;border-radius:14px;background:rgba(15,30,49,.72);padding:18px 20px}.issues{padding-left:24px}.issues li{border-color:var(--line);padding:14px 0 14px 5px}
.receipt-summary{display:grid;grid-template-columns:repeat(5,minmax(0,1fr));gap:0;margin:0 0 38px;padding:9px 8px;border:1px solid var(--line);border-radius:18px;background:rgba(13,25,41,.74)}.receipt-summary.simple{grid-template-columns:repeat(4,minmax(0,1fr))}.metric{min-height:86px;padding:14px 20px;border:0;border-right:1px solid var(--line);border-radius:0;background:transparent}.metric:last-child{border-right:0}.metric strong{font-size:27px;color:#dce7f5;font-variant-numeric:tabular-nums}.metric span{font-size:12px;color:var(--subtle)}.metric.primary,.metric.applied,.metric.warning{border-color:var(--line);background:transparent}.metric.primary strong{color:var(--blue)}.metric.applied strong{color:var(--green)}.metric.warning strong{color:var(--amber)}
.receipt-simple h2{margin:0 0 14px;color:var(--text)}.table-wrap{overflow-x:auto;border:1px solid var(--line);border-radius:17px;background:rgba(9,19,33,.72)}table{min-width:960px}.simple-table{min-width:780px}.simple-table caption{position:absolute;width:1px;height:1px;padding:0;margin:-1px;overflow:hidden;clip:rect(0,0,0,0);white-space:nowrap;border:0}th{padding:12px 14px;background:rgba(17,31,50,.82);color:#9fc5ff;border-color:var(--line);font-size:12px}td{padding:14px;border-color:var(--line);color:#d2deec;font-size:13px}.item-name{color:var(--text)}
.status-badge{padding:4px 9px}.status-badge.optimal{background:rgba(16,185,129,.13);color:#86efc7}.status-badge.applied{background:rgba(59,130,246,.16);color:#afd1ff}.status-badge.warning{background:rgba(245,158,11,.16);color:#f8d98b}.status-badge.not-applicable,.status-badge.informational{background:rgba(148,163,184,.12);color:#b9c7d8}
.receipt-alert{margin:20px 0 0;padding:14px 17px;border:0;border-left:3px solid var(--amber);border-radius:0 12px 12px 0;background:rgba(245,158,11,.08);color:#f9dda0}.receipt-guidance{margin:20px 0 0;padding:15px 17px;border-radius:12px;background:rgba(99,164,255,.07);color:#aebed1;font-size:13px}.receipt-guidance strong{color:#dce9fa}.receipt-guidance.no-original{background:rgba(148,163,184,.07)}
.metric.unavailable strong{color:#c4b5fd}.system-checks{margin-top:36px}.section-heading{display:flex;align-items:end;justify-content:space-between;gap:20px;margin-bottom:12px}.section-heading h2{margin:2px 0 0}.eyebrow{display:block;color:#6f86a1;font-size:10px;font-weight:800;letter-spacing:.16em}.section-count{color:var(--subtle);font-size:12px}.system-check-list{border-top:1px solid var(--line)}.system-check-row{display:grid;grid-template-columns:92px minmax(0,1fr);gap:20px;padding:19px 2px;border-bottom:1px solid var(--line)}.check-state{align-self:start;width:max-content;margin-top:2px;border-radius:999px;padding:4px 9px;background:rgba(148,163,184,.1);color:#bdcad9;font-size:11px;font-weight:800}.check-state.normal{background:rgba(16,185,129,.12);color:#83e8c2}.check-state.warning{background:rgba(245,158,11,.14);color:#f4d48a}.check-state.unavailable{background:rgba(139,92,246,.14);color:#c4b5fd}.check-copy h3{margin:0;color:var(--text);font-size:15px;letter-spacing:-.015em}.check-copy p{margin:3px 0 0;color:#adbdcf;font-size:13px}.check-copy ul{margin:9px 0 0;padding-left:19px;color:#cbd7e5;font-size:12px}.system-optimization{margin-top:40px;border-top:1px solid var(--line);border-bottom:1px solid var(--line)}.system-optimization>summary{display:flex;align-items:center;justify-content:space-between;gap:24px;padding:21px 2px;cursor:pointer;list-style:none}.system-optimization>summary::-webkit-details-marker{display:none}.system-optimization summary strong{display:block;margin-top:2px;color:var(--text);font-size:17px}.system-optimization summary small{display:block;margin-top:2px;color:var(--subtle);font-size:12px}.disclosure-label{flex:0 0 auto;color:#89b7f8;font-size:12px}.system-optimization[open] .disclosure-label{font-size:0}.system-optimization[open] .disclosure-label::after{content:"접기";font-size:12px}.system-optimization-body{padding:8px 0 28px}.system-optimization-body .receipt-summary{margin-bottom:26px}
.game-security{margin:26px 0 0;border-top:1px solid var(--line);color:#c5d2e2}.game-security summary{display:flex;align-items:center;gap:12px;padding:19px 2px;cursor:pointer;list-style:none}.game-security summary::-webkit-details-marker{display:none}.security-mark{width:28px;height:28px;border-radius:50%;display:flex;align-items:center;justify-content:center;flex:0 0 auto;background:rgba(59,130,246,.17);color:var(--blue);font-size:15px;font-weight:800}.game-security summary strong{display:block;color:#e4edf8;font-size:14px}.game-security summary small{display:block;color:var(--subtle);font-size:11px}.security-body{padding:0 2px 18px 40px}.game-security h2{margin:0 0 6px;color:var(--text);font-size:17px}.game-security p{margin:5px 0;color:#bdcad9;font-size:13px}.game-security strong{color:#eaf2fc}.game-security small{display:block;margin-top:9px;color:var(--subtle);font-size:11px}
pre{border:1px solid var(--line);background:rgba(9,19,33,.72);font-family:"Cascadia Mono","D2Coding",monospace}footer{margin-top:30px;padding-top:18px;border-top:1px solid var(--line);color:var(--subtle);font-size:12px}
@media(max-width:760px){main{padding:34px 16px 48px}h1{font-size:27px}.meta{display:block;margin-bottom:24px}.meta-separator{display:none}.meta time{display:inline-block;margin-right:7px}.hero{padding:20px 18px}.hero h2{font-size:20px}.panel{margin-top:28px}.receipt-summary,.receipt-summary.simple{grid-template-columns:repeat(2,minmax(0,1fr));padding:6px}.receipt-summary .metric,.receipt-summary.simple .metric{min-height:78px;border-right:0;border-bottom:1px solid var(--line);padding:12px 14px}.receipt-summary .metric:nth-last-child(-n+2),.receipt-summary.simple .metric:nth-last-child(-n+2){border-bottom:0}.receipt-summary:not(.simple) .metric:last-child{grid-column:1/-1;border-top:1px solid var(--line);border-bottom:0}.receipt-summary.simple .metric.primary{grid-column:auto}.metric strong{font-size:24px}.section-heading{align-items:start}.system-check-row{grid-template-columns:1fr;gap:8px;padding:16px 2px}.system-optimization>summary{align-items:flex-start}.disclosure-label{margin-top:14px}.table-wrap{overflow:visible;border:0;background:transparent}.simple-table{width:100%;min-width:0}table,thead,tbody,tr,th,td{display:block;min-width:0}thead{display:none}tbody{display:grid;gap:12px}tr{border:1px solid var(--line);border-radius:14px;background:rgba(9,19,33,.72);padding:8px 13px}td{display:grid;grid-template-columns:82px minmax(0,1fr);gap:10px;padding:8px 0;border-color:var(--line)}td::before{color:var(--subtle)}.security-body{padding-left:2px}}
@media print{body{background:#fff;color:#111827}.hero,.panel,.metric,.table-wrap,.verification,.trend,.receipt-empty,.receipt-notes,.receipt-guidance,.receipt-alert,pre{background:#fff!important;color:#111827;border-color:#cbd5e1}.receipt-summary{border-color:#cbd5e1}.game-security{border-color:#cbd5e1}.game-security summary strong,.game-security h2,.game-security p,.game-security strong,h1,.item-name,td{color:#111827}.game-security summary small,.game-security small,.meta,footer{color:#475569}}
""";

    /// <summary>
    /// Overload for a plain issue list. The scope list is rendered only when verificationCount is
    /// positive and verificationScope has at least one entry; no receipt table is built on this
    /// path.
    /// </summary>
    public static string BuildSystemCheck(DateTime measuredAt, IReadOnlyList<string> issues, int verificationCount = 0,
        IReadOnlyList<string>? verificationScope = null)
        => BuildSystemCheckCore(measuredAt, issues, verificationCount, verificationScope, [], false);

    /// <summary>
    /// With a verification result, includeReceipt is true exactly when it is non-null, so the
    /// categorized receipt tables are built. A null result turns into a count of 0, no items and no
    /// verification section at all.
    /// </summary>
    public static string BuildSystemCheck(DateTime measuredAt, IReadOnlyList<string> issues,
        OptimizationVerificationResult? verification)
        => BuildSystemCheckCore(measuredAt, issues, verification?.CheckedCount ?? 0, null, verification?.Items ?? [],
            verification is not null);

    /// <summary>
    /// Overload for structured stage results. It adds the collapsible optimization section only
    /// when a verification result is supplied.
    /// </summary>
    public static string BuildSystemCheck(DateTime measuredAt, SystemCheckResult systemCheck,
        OptimizationVerificationResult? verification)
    {
        // Only systemCheck is required; verification may be null and every use below checks for
        // that.
        ArgumentNullException.ThrowIfNull(systemCheck);

        // Takes the larger of the visible warning items and the visible issues rather than their
        // sum. Example: 2 warning items and 3 issues give 3, not 5. Entries with the hidden
        // network text are left out of both counts so the number matches what is displayed.
        int optimizationAttentionCount = (verification is null
            ? 0
            : Math.Max(verification.Items.Count(item
                => item.Status == OptimizationReceiptStatus.Warning && !ContainsHiddenLegacyNetworkText(item)),
                verification.Issues.Count(issue => !ContainsHiddenLegacyNetworkText(issue))));
        // Unavailable stages count as needing attention next to warnings, in line with the
        // footer's rule that "cannot check" is not treated as normal. Example: 1 warning, 1
        // unavailable and 3 optimization items give 5, which selects the warn tone.
        int totalAttention = systemCheck.WarningCount + systemCheck.UnavailableCount + optimizationAttentionCount;
        string headline = totalAttention == 0
            ? "시스템 점검을 마쳤습니다"
            : $"확인이 필요한 영역 {totalAttention}개";
        string tone = totalAttention == 0 ? "good" : "warn";
        // Without verification the summary explains when optimization checks appear; otherwise it
        // reports the stage count and verification.CheckedCount.
        string summary = verification is null
            ? "최적화 설정 검증은 전체 최적화가 켜져 있을 때 함께 표시됩니다."
            : $"시스템 {systemCheck.Stages.Count}개 영역과 최적화 설정 {verification.CheckedCount}개를 읽기 전용으로 확인했습니다.";

        // The stage section is always present. The optimization section receives the same
        // attention count as the headline, so its details element starts expanded exactly when
        // that count is above zero.
        string content = BuildSystemStageSection(systemCheck);
        if (verification is not null)
            content += BuildSystemOptimizationSection(verification, optimizationAttentionCount);

        return Page("시스템 점검 결과", measuredAt, headline, tone, summary, content,
            "확인 불가는 정상으로 처리하지 않습니다. 표시된 설명을 보고 필요한 항목만 조치하세요.");
    }

    /// <summary>
    /// Shared body for the two list-based overloads. The summary text is fixed and does not depend
    /// on the inputs.
    /// </summary>
    private static string BuildSystemCheckCore(DateTime measuredAt, IReadOnlyList<string> issues,
        int verificationCount, IReadOnlyList<string>? verificationScope,
        IReadOnlyList<OptimizationReceiptItem> receiptItems, bool includeReceipt)
    {
        // Counts issues as given, duplicates included. An empty list gives the "good" tone and a
        // fixed reassurance message instead of a list.
        string headline = issues.Count == 0 ? "확인할 문제가 없습니다" : $"확인할 항목 {issues.Count}개";
        string tone = issues.Count == 0 ? "good" : "warn";
        // Each issue goes through Html, so markup characters are escaped and line breaks inside
        // one issue become <br> within its list item.
        string content = issues.Count == 0
            ? "<div class='empty'>현재 확인 가능한 시스템 설정은 게임에 적합한 상태입니다.</div>"
            : "<ol class='issues'>" + string.Join("", issues.Select(issue => $"<li>{Html(issue)}</li>")) + "</ol>";
        // Three-way choice: the receipt tables when a verification result was passed, otherwise a
        // plain scope list when there is both a positive count and a non-empty scope, otherwise
        // nothing. verificationScope is only read on the second branch.
        string verificationSection = includeReceipt
            ? BuildReceiptSection(verificationCount, receiptItems)
            : verificationCount > 0 && verificationScope is { Count: > 0 }
                ? "<section class='verification'><h2>자동 검증 항목</h2>"
                    + $"<p>최적화 설정 {verificationCount}개를 실제 값으로 다시 확인했습니다.</p><ul>"
                    + string.Join("", verificationScope.Select(item => $"<li>{Html(item)}</li>"))
                    + "</ul></section>"
                : "";
        return Page("시스템 점검 결과", measuredAt, headline, tone,
            "화면·네트워크·저장장치·그래픽 경로·충돌 가능 항목을 읽기 전용으로 확인했습니다.",
            content + verificationSection, "표시된 항목만 필요할 때 조치하세요. 점검 결과만으로 문제가 확정되는 것은 아닙니다.");
    }

    /// <summary>
    /// Builds the five-metric summary and the stage list. The metric numbers come straight from the
    /// result's count properties and are not recomputed from Stages.
    /// </summary>
    private static string BuildSystemStageSection(SystemCheckResult result)
    {
        // The warning and unavailable metrics get their colour class only when non-zero; an empty
        // class attribute value falls back to the plain metric style.
        string summary = $"""
<section class="system-summary receipt-summary" aria-label="시스템 점검 요약">
  <div class="metric primary"><strong>{result.Stages.Count}</strong><span>점검 영역</span></div>
  <div class="metric applied"><strong>{result.NormalCount}</strong><span>정상</span></div>
  <div class="metric {(result.WarningCount > 0 ? "warning" : "")}"><strong>{result.WarningCount}</strong><span>확인 필요</span></div>
  <div class="metric {(result.UnavailableCount > 0 ? "unavailable" : "")}"><strong>{result.UnavailableCount}</strong><span>확인 불가</span></div>
  <div class="metric"><strong>{result.NotApplicableCount}</strong><span>해당 없음</span></div>
</section>
""";
        // Rows keep the order of result.Stages.
        string rows = string.Join("", result.Stages.Select(BuildSystemStageRow));
        return summary
            + "<section class='system-checks' aria-label='점검한 시스템 항목'>"
            + "<div class='section-heading'><div><span class='eyebrow'>READ ONLY</span><h2>점검한 시스템 항목</h2></div>"
            + $"<span class='section-count'>{result.Stages.Count}개 영역</span></div>"
            + "<div class='system-check-list'>" + rows + "</div></section>";
    }

    /// <summary>
    /// Renders one stage as a badge plus name, summary and extra findings.
    /// </summary>
    private static string BuildSystemStageRow(SystemCheckStageResult stage)
    {
        // Status values outside the four known ones fall back to "unavailable", so an unrecognized
        // status is never shown as normal. cssName is used both as the row class suffix and as the
        // badge class.
        var (cssName, label) = stage.Status switch
        {
            SystemCheckStatus.Normal => ("normal", "정상"),
            SystemCheckStatus.Warning => ("warning", "확인 필요"),
            SystemCheckStatus.Unavailable => ("unavailable", "확인 불가"),
            SystemCheckStatus.NotApplicable => ("not-applicable", "해당 없음"),
            _ => ("unavailable", "확인 불가")
        };
        // Drops blank findings and any finding that exactly matches the summary (ordinal), because
        // the summary is already printed above. Then it removes case-insensitive duplicates,
        // keeping the first. Example: ["Disk A", "disk a", Summary, " "] becomes ["Disk A"].
        string[] displayedFindings = stage.Findings
            .Where(finding => !string.IsNullOrWhiteSpace(finding)
                && !finding.Equals(stage.Summary, StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // No <ul> is emitted when nothing is left, so stages without extra findings show only the
        // summary paragraph.
        string findings = displayedFindings.Length == 0
            ? ""
            : "<ul>" + string.Join("", displayedFindings.Select(item => $"<li>{Html(item)}</li>")) + "</ul>";
        // Name and Summary go through Html; the findings string is already encoded per item.
        return $"<article class='system-check-row status-{cssName}'>"
            + $"<span class='check-state {cssName}'>{label}</span>"
            + $"<div class='check-copy'><h3>{Html(stage.Name)}</h3>"
            + $"<p>{Html(stage.Summary)}</p>{findings}</div></article>";
    }

    /// <summary>
    /// Collapsible optimization block inside the system-check page. attentionCount comes from the
    /// caller so the expanded state and the warning metric agree with the page headline.
    /// </summary>
    private static string BuildSystemOptimizationSection(OptimizationVerificationResult verification,
        int attentionCount)
    {
        // The same hidden-text filter as the headline count, so the table rows and the numbers
        // above them describe the same set.
        OptimizationReceiptItem[] displayedItems = verification.Items
            .Where(item => !ContainsHiddenLegacyNetworkText(item)).ToArray();
        // Issues are de-duplicated case-insensitively here, unlike on the standalone receipt page,
        // which lists them as given.
        string[] displayedIssues = verification.Issues
            .Where(issue => !ContainsHiddenLegacyNetworkText(issue))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string issues = displayedIssues.Length == 0
            ? ""
            : "<div class='receipt-alert'><strong>확인할 내용</strong><br>" + string.Join("<br>",
                displayedIssues.Select(Html)) + "</div>";
        // Adds the boolean open attribute when anything needs attention, so problems are visible
        // without a click.
        string open = attentionCount > 0 ? " open" : "";
        // The summary line shows CheckedCount and RestoreRecordCount as passed in. The body reuses
        // the standalone receipt's simple table, then the issue alert, then the restore guidance.
        return "<details class='system-optimization'" + open + "><summary><span>"
            + "<span class='eyebrow'>OPTIMIZATION</span><strong>최적화 설정 확인 내역</strong>"
            + $"<small>실제 값 {verification.CheckedCount}개 · 원본 보관 {verification.RestoreRecordCount}개</small>"
            + "</span><span class='disclosure-label'>자세히 보기</span></summary><div class='system-optimization-body'>"
            + BuildSimpleOptimizationSection(displayedItems, verification.CheckedCount,
                verification.RestoreRecordCount, attentionCount)
            + issues + BuildRestoreGuidance(verification.RestoreRecordCount, displayedItems) + "</div></details>";
    }

    /// <summary>
    /// Standalone receipt page. It uses the simple table plus the security notice and turns on the
    /// two time elements that RefreshOptimizationViewedAt relies on.
    /// </summary>
    public static string BuildOptimizationReceipt(DateTime measuredAt, OptimizationVerificationResult verification)
    {
        // Items may be null and is treated as empty; the result object itself must not be null.
        ArgumentNullException.ThrowIfNull(verification);
        // Filtered once here; the count, the table and the restore guidance below all use this
        // filtered list.
        IReadOnlyList<OptimizationReceiptItem> items = (verification.Items ?? [])
            .Where(item => !ContainsHiddenLegacyNetworkText(item)).ToArray();
        IReadOnlyList<string> issues = verification.Issues
            .Where(issue => !ContainsHiddenLegacyNetworkText(issue)).ToArray();
        // Same max rule as the system check. Example: 1 warning row and 0 issues give 1; 0
        // warnings and 2 issues give 2.
        int attentionCount = Math.Max(
            items.Count(item => item.Status == OptimizationReceiptStatus.Warning),
            issues.Count);
        bool hasAttention = attentionCount > 0;
        // With nothing to check, the headline depends on OptimizationEnabled: one wording when
        // optimization is on and another when only current settings were read.
        string headline = attentionCount > 0
            ? $"확인이 필요한 항목 {attentionCount}개"
            : verification.OptimizationEnabled
                ? "최적화 설정을 확인했습니다"
                : "현재 설정을 확인했습니다";
        string tone = hasAttention ? "warn" : "good";
        // All visible issues go into one alert box, separated by <br>; an empty list leaves the
        // box out.
        string issueSection = issues.Count == 0
            ? ""
            : "<div class='receipt-alert'><strong>확인:</strong> "
                + string.Join("<br>", issues.Select(Html)) + "</div>";
        // Order on the page: summary and table, issue alert, restore guidance, then the security
        // notice.
        string content = BuildSimpleOptimizationSection(items, verification.CheckedCount,
            verification.RestoreRecordCount, attentionCount) + issueSection
            + BuildRestoreGuidance(verification.RestoreRecordCount, items)
            + BuildGameSecurityNotice();

        // The final true makes Page write the measured-at and viewed-at time elements. Both start
        // at measuredAt until the page is refreshed.
        return Page("최적화 내역", measuredAt, headline, tone,
            "실제 적용 전·현재 값을 기준으로 처리 결과를 정리했습니다.", content,
            "이 화면은 결과만 보여주며 시스템 설정을 변경하지 않습니다.", true);
    }

    /// <summary>
    /// Swaps only the viewed-at time of an existing receipt page and leaves the measured-at time
    /// and everything else unchanged. Blank html throws ArgumentException.
    /// </summary>
    public static string RefreshOptimizationViewedAt(string html, DateTime viewedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(html);
        // Looks for the exact opening text that BuildOptimizationViewedAtElement writes, double
        // quotes included. Changing the quoting there would make this search fail. Pages built
        // without showOptimizationViewedAt have no marker and throw here.
        int markerStart = html.IndexOf("<time id=\"optimization-viewed-at\"", StringComparison.Ordinal);
        if (markerStart < 0)
            throw new InvalidDataException("최적화 내역의 열어본 시각 표식을 찾지 못했습니다.");
        // The closing tag is searched from the marker onward, so the first </time> after it is
        // taken; the time element holds no nested tags.
        int markerEnd = html.IndexOf("</time>", markerStart, StringComparison.Ordinal);
        if (markerEnd < 0)
            throw new InvalidDataException("최적화 내역의 열어본 시각 닫기 표식을 찾지 못했습니다.");

        // Moves the end past the closing tag so the old element is replaced whole rather than
        // leaving a stray </time>.
        markerEnd += "</time>".Length;
        string replacement = BuildOptimizationViewedAtElement(viewedAt);
        // Joins the untouched prefix, the new element and the untouched suffix. Only the first
        // viewed-at element is replaced.
        return string.Concat(html.AsSpan(0, markerStart), replacement.AsSpan(), html.AsSpan(markerEnd));
    }

    /// <summary>
    /// Wraps a raw text measurement report. historyHtml is inserted without encoding, so callers
    /// must pass ready-made markup or an empty string.
    /// </summary>
    public static string BuildDriverLatency(DateTime measuredAt, string rawReport, string historyHtml = "")
    {
        // The warn state depends only on whether the report contains this exact phrase (ordinal).
        // The report producer must emit it word for word for a suspect result to show.
        bool suspect = rawReport.Contains("재측정 권장 후보", StringComparison.Ordinal);
        string headline = suspect ? "재측정이 필요한 드라이버 후보가 있습니다"
            : "재측정이 필요한 지연 후보가 없습니다";
        string tone = suspect ? "warn" : "good";
        string guide = suspect
            ? "같은 게임 상황에서 한 번 더 측정해 같은 후보가 반복될 때만 드라이버 업데이트·롤백 또는 장치 분리를 검토하세요."
            : "한 번의 측정만으로 드라이버·장치 설정을 바꿀 필요는 없습니다. 실제 끊김이 반복될 때만 다시 검사하세요.";

        // rawReport uses Encode rather than Html, so newlines stay real line breaks inside <pre>
        // instead of turning into <br>.
        return Page("지연 드라이버 검사 결과", measuredAt, headline, tone,
            "60초 동안 게임을 순간적으로 방해할 수 있는 드라이버 처리 지연을 관찰했습니다.",
            $"<div class='guide'>{Html(guide)}</div>" + historyHtml
            + $"<h2>상세 측정값</h2><pre>{Encode(rawReport)}</pre>",
            "DPC/ISR 값은 프레임타임을 직접 측정한 값이 아닙니다. 동일 상황에서 반복되는지 확인하는 용도로 사용하세요.");
    }

    /// <summary>
    /// Returns true only when every expected substring is present and every forbidden one is absent
    /// across the generated pages; it does not catch exceptions thrown by the builders.
    /// </summary>
    internal static bool RunSelfTest()
    {
        // The first fixture has one issue and one item that contain hidden network text and must
        // vanish from the output. It has a name holding script markup, which must come out
        // escaped, and two restore records, which select the detailed restore guidance.
        var verification = new OptimizationVerificationResult(3, ["TCP ACK/Nagle 설명은 표시하지 않음"])
        {
            Items =
            [
                new OptimizationReceiptItem("입력", "<script>alert(1)</script>", "켜짐", "꺼짐", "꺼짐", "설명 & 확인",
                    "전체 최적화 OFF 시 복원", OptimizationReceiptStatus.Applied)
                {
                    // Makes this row's restore column read the stored-original label, which the
                    // data-label check below looks for.
                    HasStoredOriginal = true
                },
                new OptimizationReceiptItem("네트워크", "지원 대상", "변경 없음", "해당 없음", "단일 물리 유선",
                    "안전 제외", "변경 없음", OptimizationReceiptStatus.NotApplicable),
                new OptimizationReceiptItem("네트워크", "TcpAckFrequency/TCPNoDelay", "사용자 값", "사용자 값",
                    "변경 안 함", "TCP ACK/Nagle 설명", "변경 없음",
                    OptimizationReceiptStatus.Informational)
            ],
            RestoreRecordCount = 2,
            OptimizationEnabled = true
        };
        // With zero restore records this fixture must produce the "no original" guidance sentence.
        var noOriginalVerification = new OptimizationVerificationResult(1, [])
        {
            Items =
            [
                new OptimizationReceiptItem("게임·캡처", "게임 모드", "이미 권장 상태", "켜짐", "켜짐",
                    "게임 모드 적용 상태를 확인합니다.", "변경 없음", OptimizationReceiptStatus.Optimal)
            ],
            RestoreRecordCount = 0,
            OptimizationEnabled = true
        };
        string html = BuildOptimizationReceipt(new DateTime(2026, 7, 18, 12, 0, 0), verification);
        // Refreshes with a later time; the checks then require both the new viewed-at time and the
        // untouched measured-at time in the result.
        string movedHtml = RefreshOptimizationViewedAt(html, new DateTime(2026, 7, 19, 14, 23, 45));
        string noOriginalHtml = BuildOptimizationReceipt(new DateTime(2026, 7, 18, 12, 0, 0), noOriginalVerification);
        // An empty issue list with a verification result takes the includeReceipt path, so this
        // page must contain the receipt summary without hidden network text.
        string systemReport = BuildSystemCheck(new DateTime(2026, 7, 18, 12, 0, 0), [], verification);
        // Exercises the structured overload with normal, unavailable and not-applicable stages
        // plus a verification result that has no stored originals.
        string systemCheckHtml = BuildSystemCheck(new DateTime(2026, 7, 18, 12, 0, 0),
            new SystemCheckResult([
                new SystemCheckStageResult("display", "화면 주사율", SystemCheckStatus.Normal,
                    "현재 240Hz로 동작합니다.", []),
                new SystemCheckStageResult("storage", "게임 저장장치", SystemCheckStatus.Unavailable,
                    "저장장치 유형을 확인하지 못했습니다.", []),
                new SystemCheckStageResult("network", "네트워크 연결", SystemCheckStatus.NotApplicable,
                    "활성 연결을 찾지 못했습니다.", [])
            ]), noOriginalVerification);
        string driverReport = BuildDriverLatency(new DateTime(2026, 7, 18, 12, 0, 0),
            "[해석] 재측정이 필요한 후보가 없습니다.", "");
        // Several negative checks follow from the simple table's column set. It has no
        // recommended-value or description column, so neither that header nor the encoded
        // description text may appear, and the per-category receipt markup must be absent from the
        // receipt page.
        bool ok = html.Contains("최적화 내역", StringComparison.Ordinal)
            && !html.Contains("최적화 영수증", StringComparison.Ordinal)
            && html.Contains("설정별 처리 내역", StringComparison.Ordinal)
            && html.Contains("simple-table", StringComparison.Ordinal)
            && html.Contains(".simple-table{width:100%;min-width:0", StringComparison.Ordinal)
            && html.Contains("적용 전", StringComparison.Ordinal)
            && html.Contains("검증 시각", StringComparison.Ordinal)
            && html.Contains("열어본 시각", StringComparison.Ordinal)
            && html.Contains("2026-07-18 12:00:00", StringComparison.Ordinal)
            && movedHtml.Contains("2026-07-19 14:23:45", StringComparison.Ordinal)
            && movedHtml.Contains("2026-07-18 12:00:00", StringComparison.Ordinal)
            && html.Contains(">변경<", StringComparison.Ordinal)
            && html.Contains(">최적화 확인<", StringComparison.Ordinal)
            && html.Contains(">현재 적용<", StringComparison.Ordinal)
            && html.Contains(">원본 보관<", StringComparison.Ordinal)
            && html.Contains(">확인 필요<", StringComparison.Ordinal)
            && html.Contains("data-label='원복'>원본 보관", StringComparison.Ordinal)
            && html.Contains("표의 한 행과 1:1로 표시되지 않을 수 있습니다", StringComparison.Ordinal)
            && noOriginalHtml.Contains("적용 전부터 권장 상태였거나 이 공용판이 직접 바꾼 값이 없어, 되돌릴 원본 기록이 없습니다.", StringComparison.Ordinal)
            && html.Contains("해당 없음", StringComparison.Ordinal)
            && !html.Contains("권장값", StringComparison.Ordinal)
            && !html.Contains("설명 &amp; 확인", StringComparison.Ordinal)
            && !html.Contains("<section class='receipt-category'>", StringComparison.Ordinal)
            && !html.Contains("TCP ACK", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("Nagle", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("TcpAckFrequency", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("TCPNoDelay", StringComparison.OrdinalIgnoreCase)
            && html.Contains("게임 보안 안내", StringComparison.Ordinal)
            && html.Contains("핵이나 게임 변조 도구가 아닙니다", StringComparison.Ordinal)
            && html.Contains("PUBG 프로세스 메모리", StringComparison.Ordinal)
            && html.Contains("게임 실행 파일을 수정하지", StringComparison.Ordinal)
            && html.Contains("로컬 설정 파일과 실행 파일 식별 정보만 읽기 전용", StringComparison.Ordinal)
            && html.Contains("DLL 주입·패킷 변조·안티치트 종료·우회", StringComparison.Ordinal)
            && ((BuildProfile.ManageBackgroundProcesses
                ? html.Contains("게임 시작 시 한 번 종료", StringComparison.Ordinal)
                    && html.Contains("자동으로 다시 실행하지 않습니다", StringComparison.Ordinal)
                : html.Contains("게임 중 앱이나 서비스를 종료하거나 성능 측정을 실행하지 않습니다", StringComparison.Ordinal)))
            && html.Contains("오탐 가능성까지 0%라고 보장할 수는 없습니다", StringComparison.Ordinal)
            && !html.Contains("100% 안전", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("제재 가능성 없음", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("공식 승인", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("안티치트에 문제없", StringComparison.OrdinalIgnoreCase)
            && !html.Contains("게임가드에 문제없", StringComparison.OrdinalIgnoreCase)
            && html.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", StringComparison.Ordinal)
            && !html.Contains("<script>alert(1)</script>", StringComparison.Ordinal)
            && systemReport.Contains("receipt-summary", StringComparison.Ordinal)
            && systemReport.Contains("최적화 내역 요약", StringComparison.Ordinal)
            && !systemReport.Contains("TCP ACK", StringComparison.OrdinalIgnoreCase)
            && !systemReport.Contains("Nagle", StringComparison.OrdinalIgnoreCase)
            && systemCheckHtml.Contains("system-check-list", StringComparison.Ordinal)
            && systemCheckHtml.Contains("점검한 시스템 항목", StringComparison.Ordinal)
            && systemCheckHtml.Contains("현재 240Hz로 동작합니다.", StringComparison.Ordinal)
            && systemCheckHtml.Contains("확인 불가", StringComparison.Ordinal)
            && systemCheckHtml.Contains("해당 없음", StringComparison.Ordinal)
            && systemCheckHtml.Contains("최적화 설정 확인 내역", StringComparison.Ordinal)
            && systemCheckHtml.Contains("실제 값 1개 · 원본 보관 0개", StringComparison.Ordinal);
        // The driver-latency page is only checked for its title.
        return ok && driverReport.Contains("지연 드라이버 검사 결과", StringComparison.Ordinal);
    }

    /// <summary>
    /// Collapsible notice added to the standalone receipt page. Only its scope sentence varies,
    /// chosen by BuildProfile.ManageBackgroundProcesses, and RunSelfTest checks the matching
    /// wording for each branch.
    /// </summary>
    private static string BuildGameSecurityNotice()
    {
        // The two texts differ in whether user-selected apps are closed at game start; the rest of
        // the notice is fixed.
        string toolScope = BuildProfile.ManageBackgroundProcesses
            ? "Windows 설정과 사용자가 고른 일반 앱만 관리합니다. 선택한 앱은 게임 시작 시 한 번 종료하며 자동으로 다시 실행하지 않습니다."
            : "Windows와 지원 장치 설정만 관리하며 게임 중 앱이나 서비스를 종료하거나 성능 측정을 실행하지 않습니다.";
        return $"""
<details class="game-security">
  <summary>
    <span class="security-mark" aria-hidden="true">✓</span>
    <span><strong>게임 파일과 메모리를 변경하지 않습니다</strong><small>게임 보안 안내 보기</small></span>
  </summary>
  <div class="security-body">
    <h2>게임 보안 안내</h2>
    <p><strong>핵이나 게임 변조 도구가 아닙니다.</strong> PUBG 프로세스 메모리를 읽거나 바꾸지 않고 게임 실행 파일을 수정하지 않으며, DLL 주입·패킷 변조·안티치트 종료·우회를 하지 않습니다.</p>
    <p>점검은 PUBG 로컬 설정 파일과 실행 파일 식별 정보만 읽기 전용으로 확인합니다. {toolScope}</p>
    <small>PUBG 운영정책 변경이나 안티치트 오탐 가능성까지 0%라고 보장할 수는 없습니다. 프로그램 사용 여부는 사용자가 판단해야 하며, 사용 결과에 대해 개발자가 책임을 보증하지 않습니다.</small>
  </div>
</details>
""";
    }

    /// <summary>
    /// Four-metric summary plus a six-column table that leaves out the recommended-value and
    /// description fields.
    /// </summary>
    private static string BuildSimpleOptimizationSection(IReadOnlyList<OptimizationReceiptItem> items,
        int verificationCount, int restoreRecordCount, int attentionCount)
    {
        int applied = items.Count(item => item.Status == OptimizationReceiptStatus.Applied);
        // Only Optimal, Applied and Warning count as checked; NotApplicable and Informational rows
        // are shown in the table but not counted.
        int checkedItemCount = items.Count(item => item.Status is OptimizationReceiptStatus.Optimal
            or OptimizationReceiptStatus.Applied or OptimizationReceiptStatus.Warning);
        // A positive verificationCount wins; otherwise the count falls back to the items. Example:
        // count 0 with Optimal, Applied and NotApplicable items gives 2.
        int verifiedCount = verificationCount > 0 ? verificationCount : checkedItemCount;
        // Negative record counts are shown as 0.
        int restoreCount = Math.Max(0, restoreRecordCount);
        string summary = $"""
<section class="receipt-summary simple" aria-label="최적화 내역 요약">
  <div class="metric primary"><strong>{verifiedCount}</strong><span>최적화 확인</span></div>
  <div class="metric applied"><strong>{applied}</strong><span>현재 적용</span></div>
  <div class="metric"><strong>{restoreCount}</strong><span>원본 보관</span></div>
  <div class="metric {(attentionCount > 0 ? "warning" : "")}"><strong>{attentionCount}</strong><span>확인 필요</span></div>
</section>
""";
        // The summary is still shown when there are no rows, followed by a prompt to run the check
        // again instead of an empty table.
        if (items.Count == 0)
        {
            return summary
                + "<div class='receipt-empty simple'><p>표시할 최적화 내역이 없습니다. 시스템 점검을 다시 실행해 주세요.</p></div>";
        }

        // Rows keep the order of the items list; no grouping by category here, unlike
        // BuildReceiptSection.
        string rows = string.Join("", items.Select(BuildSimpleReceiptRow));
        return summary
            + "<section class='receipt-simple' aria-label='설정별 최적화 내역'>"
            + "<h2>설정별 처리 내역</h2>"
            + "<div class='table-wrap'><table class='simple-table'><caption>변경·유지·원본 보관 여부를 포함한 최적화 내역</caption><thead>"
            + "<tr><th>영역</th><th>항목</th><th>처리</th><th>적용 전</th><th>현재</th><th>원복</th></tr>"
            + "</thead><tbody>" + rows + "</tbody></table></div></section>";
    }

    /// <summary>
    /// One simple-table row. Every status other than Applied and Warning is labelled as kept, with
    /// NotApplicable and Informational adding a qualifier.
    /// </summary>
    private static string BuildSimpleReceiptRow(OptimizationReceiptItem item)
    {
        var (cssStatus, label) = item.Status switch
        {
            OptimizationReceiptStatus.Optimal => ("optimal", "유지"),
            OptimizationReceiptStatus.Applied => ("applied", "변경"),
            OptimizationReceiptStatus.Warning => ("warning", "확인"),
            OptimizationReceiptStatus.NotApplicable => ("not-applicable", "유지 · 해당 없음"),
            OptimizationReceiptStatus.Informational => ("informational", "유지 · 안내"),
            _ => ("informational", "유지")
        };
        // The restore column depends only on HasStoredOriginal and ignores RestoreDescription.
        // RunSelfTest expects this text directly after data-label='원복'>.
        string restore = item.HasStoredOriginal ? "원본 보관" : "대상 아님";
        // Every text field goes through Cell, so blanks become a dash and markup is escaped.
        // data-label feeds the ::before labels in the mobile card layout.
        return $"<tr class='status-{cssStatus}'>"
            + $"<td data-label='영역'>{Cell(item.Category)}</td>"
            + $"<td data-label='항목' class='item-name'>{Cell(item.Name)}</td>"
            + $"<td data-label='처리'><span class='status-badge {cssStatus}'>{label}</span></td>"
            + $"<td data-label='적용 전'>{Cell(item.BeforeValue)}</td>"
            + $"<td data-label='현재'>{Cell(item.CurrentValue)}</td>"
            + $"<td data-label='원복'>{restore}</td>"
            + "</tr>";
    }

    /// <summary>
    /// Explains the restore-record metric. It takes the items list but does not read it.
    /// </summary>
    private static string BuildRestoreGuidance(int restoreRecordCount,
        IReadOnlyList<OptimizationReceiptItem> items)
    {
        // Zero or negative counts select the "nothing to restore" text, whose exact sentence
        // RunSelfTest checks.
        if (restoreRecordCount <= 0)
        {
            return "<p class='receipt-guidance no-original'>"
                + "<strong>원본 보관 0개</strong> · "
                + "적용 전부터 권장 상태였거나 이 공용판이 직접 바꾼 값이 없어, 되돌릴 원본 기록이 없습니다."
                + "</p>";
        }

        // The extra sentence warns that the record count need not equal the number of table rows;
        // RunSelfTest checks part of it.
        return "<p class='receipt-guidance'>"
            + "<strong>원본 보관</strong>은 이 공용판이 값을 바꾸기 전에 저장한 기록입니다. "
            + "전체 최적화를 끄면 현재값이 앱 적용값일 때만 안전하게 되돌립니다."
            + "<br><span>위 숫자는 실제 복구 기록 전체 수입니다. 한 항목이 여러 기록을 묶거나 분리된 장치·구버전 기록이 포함되면 표의 한 행과 1:1로 표시되지 않을 수 있습니다.</span>"
            + "</p>";
    }

    /// <summary>
    /// Detailed receipt used by the list-based system-check overload: five metrics and one
    /// seven-column table per category.
    /// </summary>
    private static string BuildReceiptSection(int verificationCount, IReadOnlyList<OptimizationReceiptItem> items)
    {
        // Filters again because this path receives items that have not been filtered yet.
        items = items.Where(item => !ContainsHiddenLegacyNetworkText(item)).ToArray();
        int unchangedCount = items.Count(item => item.Status == OptimizationReceiptStatus.Optimal);
        int appliedCount = items.Count(item => item.Status == OptimizationReceiptStatus.Applied);
        int attentionCount = items.Count(item => item.Status == OptimizationReceiptStatus.Warning);
        // NotApplicable and Informational are counted apart but shown together in one muted
        // metric.
        int referenceCount = items.Count(item => item.Status == OptimizationReceiptStatus.NotApplicable);
        int informationalCount = items.Count(item => item.Status == OptimizationReceiptStatus.Informational);
        string summary = $"""
<section class="receipt-summary" aria-label="최적화 내역 요약">
  <div class="metric primary"><strong>{verificationCount}</strong><span>자동 검증</span></div>
  <div class="metric"><strong>{unchangedCount}</strong><span>이미 정상</span></div>
  <div class="metric applied"><strong>{appliedCount}</strong><span>적용됨</span></div>
  <div class="metric {(attentionCount > 0 ? "warning" : "")}"><strong>{attentionCount}</strong><span>확인 필요</span></div>
  <div class="metric muted"><strong>{referenceCount + informationalCount}</strong><span>해당 없음·안내</span></div>
</section>
""";
        // An empty list still shows the five zero-or-count metrics before the notice.
        if (items.Count == 0)
        {
            return summary + "<section class='receipt-empty'><h2>최적화 내역</h2>"
                + "<p>표시할 구조화 검증 항목이 없습니다. 시스템 점검을 다시 실행해 최신 상태를 확인하세요.</p></section>";
        }

        // Groups by trimmed Category with ordinal comparison, so "Net" and "net" become separate
        // groups; blank categories go to a shared fallback group. Groups keep the order in which
        // their first item appears.
        IEnumerable<string> categories = items
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Category) ? "기타" : item.Category.Trim(),
                StringComparer.Ordinal)
            .Select(group =>
            {
                string rows = string.Join("", group.Select(BuildReceiptRow));
                // Each category shows its own warning badge, or an OK badge when it has no Warning
                // rows.
                int groupAttentionCount = group.Count(item => item.Status == OptimizationReceiptStatus.Warning);
                string badge = groupAttentionCount > 0
                    ? $"<span class='category-warning'>확인 필요 {groupAttentionCount}개</span>"
                    : "<span class='category-ok'>정상</span>";
                // The category name is encoded with Html; the rows are already encoded.
                return $"<section class='receipt-category'><div class='category-heading'>"
                    + $"<h2>{Html(group.Key)}</h2>{badge}</div>"
                    + "<div class='table-wrap'><table><thead><tr>"
                    + "<th>항목</th><th>적용 전</th><th>현재</th><th>권장값</th><th>설명</th><th>원복</th><th>상태</th>"
                    + "</tr></thead><tbody>" + rows + "</tbody></table></div></section>";
            });
        // Categories are concatenated in group order inside one outer section.
        return summary + "<section class='receipt' aria-label='최적화 세부 내역'>" + string.Join("", categories) + "</section>";
    }

    /// <summary>
    /// Row for the detailed table. Unknown statuses are shown like Informational.
    /// </summary>
    private static string BuildReceiptRow(OptimizationReceiptItem item)
    {
        var (cssStatus, label) = item.Status switch
        {
            OptimizationReceiptStatus.Optimal => ("optimal", "정상"),
            OptimizationReceiptStatus.Applied => ("applied", "적용됨"),
            OptimizationReceiptStatus.Warning => ("warning", "확인 필요"),
            OptimizationReceiptStatus.NotApplicable => ("not-applicable", "해당 없음"),
            OptimizationReceiptStatus.Informational => ("informational", "안내"),
            _ => ("informational", "안내")
        };
        return $"<tr class='status-{cssStatus}'>"
            + $"<td data-label='항목' class='item-name'>{Cell(item.Name)}</td>"
            + $"<td data-label='적용 전'>{Cell(item.BeforeValue)}</td>"
            + $"<td data-label='현재'>{Cell(item.CurrentValue)}</td>"
            + $"<td data-label='권장값'>{Cell(item.RecommendedValue)}</td>"
            + $"<td data-label='설명' class='description'>{Cell(item.Description)}</td>"
            + $"<td data-label='원복'>{Cell(item.RestoreDescription)}</td>"
            + $"<td data-label='상태'><span class='status-badge {cssStatus}'>{label}</span></td>"
            + "</tr>";
    }

    /// <summary>
    /// An item is hidden if any one of its seven text fields matches; a single match anywhere
    /// removes the whole row.
    /// </summary>
    private static bool ContainsHiddenLegacyNetworkText(OptimizationReceiptItem item)
        => ContainsHiddenLegacyNetworkText(item.Category) || ContainsHiddenLegacyNetworkText(item.Name)
            || ContainsHiddenLegacyNetworkText(item.BeforeValue)
            || ContainsHiddenLegacyNetworkText(item.CurrentValue)
            || ContainsHiddenLegacyNetworkText(item.RecommendedValue)
            || ContainsHiddenLegacyNetworkText(item.Description)
            || ContainsHiddenLegacyNetworkText(item.RestoreDescription);

    /// <summary>
    /// Null or blank text never matches. Otherwise a case-insensitive search for any of the four
    /// substrings; for example "tcpnodelay=1" matches.
    /// </summary>
    private static bool ContainsHiddenLegacyNetworkText(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && (value.Contains("TCP ACK", StringComparison.OrdinalIgnoreCase)
                || value.Contains("Nagle", StringComparison.OrdinalIgnoreCase)
                || value.Contains("TcpAckFrequency", StringComparison.OrdinalIgnoreCase)
                || value.Contains("TCPNoDelay", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared page shell. title, headline, summary and footer are encoded here; content and the
    /// time markup are inserted as-is, so every builder must encode its own user-visible text
    /// before passing content.
    /// </summary>
    private static string Page(string title, DateTime measuredAt, string headline, string tone, string summary, string content, string footer,
        bool showOptimizationViewedAt = false)
    {
        // Receipt pages get two machine-readable time elements, the second being what
        // RefreshOptimizationViewedAt replaces. Other pages get a minute-precision timestamp
        // followed by the product name, which is inserted without encoding.
        string measuredAtText = showOptimizationViewedAt
            ? "검증 시각 " + BuildOptimizationMeasuredAtElement(measuredAt)
                + "<span class=\"meta-separator\">·</span> 열어본 시각 "
                + BuildOptimizationViewedAtElement(measuredAt)
            : $"{measuredAt:yyyy-MM-dd HH:mm} · {AppInfo.ProductName}";

        // The $$$ raw string keeps single and double braces in the CSS literal, so only
        // triple-brace holes are interpolated. tone becomes a second class on the hero section and
        // picks the good or warn colours.
        return $$$"""
<!doctype html>
<html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>{{{Html(title)}}}</title><style>
:root{color-scheme:dark}*{box-sizing:border-box}body{margin:0;background:#0f172a;color:#edf2f7;font:16px "Malgun Gothic",Segoe UI,sans-serif;line-height:1.65}main{max-width:1180px;margin:auto;padding:42px 28px 58px}h1{margin:0;color:#fff;font-size:30px}.meta{color:#94a3b8;margin:6px 0 24px}.hero,.panel{border:1px solid #334155;border-radius:18px;background:#172235;padding:24px;margin-top:18px}.hero.good{background:#063d38;border-color:#10b981}.hero.warn{background:#452a09;border-color:#eab308}.hero h2{margin:0;font-size:23px;color:#fff}.hero p{margin:6px 0 0;color:#dbeafe}h2{font-size:20px;margin:22px 0 14px}.issues{padding-left:26px;margin:0}.issues li{padding:13px 0 13px 4px;border-bottom:1px solid #334155}.issues li:last-child{border:0}.empty,.guide{color:#d1fae5}.verification,.trend,.receipt-empty,.receipt-notes{border:1px solid #334155;background:#0b1220;border-radius:12px;padding:16px 18px;margin:20px 0}.verification h2,.trend h2,.receipt-empty h2,.receipt-notes h2{margin:0 0 6px}.verification p,.trend p,.receipt-empty p{margin:0;color:#e2e8f0}.verification ul,.receipt-notes ul{margin:10px 0 0;padding-left:22px}.verification li,.receipt-notes li{padding:4px 0;color:#dbeafe}.trend small{color:#94a3b8}.receipt-summary{display:grid;grid-template-columns:repeat(5,minmax(118px,1fr));gap:12px;margin:20px 0}.metric{min-height:94px;border:1px solid #334155;border-radius:14px;background:#0b1220;padding:15px 16px;display:flex;flex-direction:column;justify-content:center}.metric strong{font-size:25px;line-height:1.15;color:#dbeafe}.metric span{margin-top:5px;color:#94a3b8;font-size:13px}.metric.primary{border-color:#3b82f6;background:#102548}.metric.primary strong{color:#93c5fd}.metric.applied{border-color:#10b981;background:#073c36}.metric.applied strong{color:#6ee7b7}.metric.warning{border-color:#eab308;background:#452a09}.metric.warning strong{color:#fde68a}.metric.muted strong,.muted-value{color:#94a3b8}.receipt-category{margin-top:24px}.category-heading{display:flex;align-items:center;justify-content:space-between;gap:14px;margin-bottom:10px}.category-heading h2{margin:0;color:#f8fafc}.category-ok,.category-warning{border-radius:999px;padding:4px 10px;font-size:12px;white-space:nowrap}.category-ok{background:#064e3b;color:#a7f3d0}.category-warning{background:#713f12;color:#fde68a}.table-wrap{overflow-x:auto;border:1px solid #334155;border-radius:14px;background:#0b1220}table{width:100%;min-width:1020px;border-collapse:collapse}th,td{padding:13px 12px;text-align:left;vertical-align:top;border-bottom:1px solid #26364d}th{background:#111c2e;color:#93c5fd;font-size:13px;white-space:nowrap}td{color:#dbeafe;font-size:14px;overflow-wrap:anywhere}tbody tr:last-child td{border-bottom:0}.item-name{font-weight:700;color:#f8fafc;min-width:140px}.description{min-width:190px;color:#cbd5e1}.status-badge{display:inline-block;border-radius:999px;padding:4px 9px;font-size:12px;font-weight:700;white-space:nowrap}.status-badge.optimal{background:#064e3b;color:#a7f3d0}.status-badge.applied{background:#075985;color:#bae6fd}.status-badge.warning{background:#713f12;color:#fde68a}.status-badge.not-applicable{background:#334155;color:#cbd5e1}.status-badge.informational{background:#312e81;color:#c7d2fe}tr.status-warning{background:rgba(234,179,8,.05)}pre{white-space:pre-wrap;word-break:break-word;margin:0;border-radius:12px;background:#0b1220;padding:18px;color:#dbeafe;font:14px Consolas,"Malgun Gothic",monospace}footer{margin-top:24px;color:#94a3b8;font-size:14px}@media(max-width:760px){main{padding:24px 14px 38px}h1{font-size:25px}.hero,.panel{padding:18px;border-radius:14px}.receipt-summary{grid-template-columns:repeat(2,minmax(0,1fr))}.metric.primary{grid-column:1/-1}.table-wrap{overflow:visible;border:0;background:transparent}table,thead,tbody,tr,th,td{display:block;min-width:0}thead{display:none}tbody{display:grid;gap:12px}tr{border:1px solid #334155;border-radius:13px;background:#0b1220;padding:8px 13px}td{display:grid;grid-template-columns:86px minmax(0,1fr);gap:10px;padding:8px 0;border-bottom:1px solid #26364d}td::before{content:attr(data-label);color:#94a3b8;font-size:12px;font-weight:700}.item-name{min-width:0}.description{min-width:0}}@media print{body{background:#fff;color:#111827}main{max-width:none;padding:16px}.hero,.panel,.metric,.table-wrap,.verification,.trend,.receipt-empty,.receipt-notes{background:#fff!important;color:#111827;border-color:#cbd5e1}.hero h2,.hero p,h1,.category-heading h2,.item-name,td{color:#111827}th{background:#f1f5f9;color:#1e3a8a}footer,.meta{color:#475569}}
{{{SimpleReceiptCss}}}
</style></head><body><main><h1>{{{Html(title)}}}</h1><div class="meta">{{{measuredAtText}}}</div><section class="hero {{{tone}}}"><h2>{{{Html(headline)}}}</h2><p>{{{Html(summary)}}}</p></section><section class="panel">{{{content}}}</section><footer>{{{Html(footer)}}}</footer></main></body></html>
""";
    }

    /// <summary>
    /// UTC values are shown in local time; Local and Unspecified values are printed unchanged. The
    /// datetime attribute uses the T-separated form, while the visible text uses a space, which is
    /// what RunSelfTest matches.
    /// </summary>
    private static string BuildOptimizationViewedAtElement(DateTime viewedAt)
    {
        // Because of this conversion the page shows local time even when the caller passes
        // DateTime.UtcNow.
        DateTime localViewedAt = viewedAt.Kind == DateTimeKind.Utc ? viewedAt.ToLocalTime() : viewedAt;
        return $"<time id=\"optimization-viewed-at\" datetime=\"{localViewedAt:yyyy-MM-ddTHH:mm:ss}\">{localViewedAt:yyyy-MM-dd HH:mm:ss}</time>";
    }

    /// <summary>
    /// Same format as the viewed-at element but with its own id, so the refresh search never
    /// matches it and the verification time stays fixed.
    /// </summary>
    private static string BuildOptimizationMeasuredAtElement(DateTime measuredAt)
    {
        DateTime localMeasuredAt = measuredAt.Kind == DateTimeKind.Utc ? measuredAt.ToLocalTime() : measuredAt;
        return $"<time id=\"optimization-measured-at\" datetime=\"{localMeasuredAt:yyyy-MM-ddTHH:mm:ss}\">{localMeasuredAt:yyyy-MM-dd HH:mm:ss}</time>";
    }

    /// <summary>
    /// Blank or whitespace values become an em-dash placeholder in the muted style; other values
    /// are trimmed before encoding, so leading or trailing line breaks do not become &lt;br&gt;.
    /// </summary>
    private static string Cell(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "<span class='muted-value'>—</span>"
            : Html(value.Trim());
    }

    /// <summary>
    /// Encodes first, then turns line breaks into &lt;br&gt;. "\r\n" is replaced before "\n" so a
    /// Windows line break yields one &lt;br&gt; rather than a stray carriage return followed by
    /// &lt;br&gt;; a lone "\r" is left as it is.
    /// </summary>
    private static string Html(string value) => Encode(value)
        .Replace("\r\n", "<br>", StringComparison.Ordinal)
        .Replace("\n", "<br>", StringComparison.Ordinal);

    /// <summary>
    /// Encoding only, with newlines kept, for text placed inside pre. Only the five markup
    /// characters are escaped, so Korean text stays readable (Mono's HtmlEncode turns it into entities).
    /// </summary>
    private static string Encode(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
