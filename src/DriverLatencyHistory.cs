/*
 * Builds an HTML trend section that names drivers flagged as slow in at least two of the newest
 * latency reports. BuildHtml gathers the current report text plus up to three saved report files
 * in total and passes each to CountCandidates. CountCandidates adds at most one count per driver
 * per report into a shared dictionary. RunSelfTest runs BuildHtml against a throwaway directory.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace PubgLatencyOptimizer;

internal static class DriverLatencyHistory
{
    private const int MaxReports = 3;
    private const long MaxReportBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Matches a numbered driver-name line, then the next line's maximum milliseconds and its
    /// counts of calls at or above 0.5ms and 1.0ms, captured in groups 1 to 4.
    /// </summary>
    private static readonly Regex DriverLine = new(@"(?m)^\s*\d+\.\s+([^\r\n]+)\r?\n\s*최대\s+([\d.]+)ms\s+\|.*?0\.5ms 이상\s+([\d,]+)회\s+·\s+1\.0ms 이상\s+([\d,]+)회",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string BuildHtml(string directory, string? currentReport = null)
    {
        try
        {
            // The newest non-empty files under the size cap are kept, with one slot left for the
            // current report so the total stays at three or fewer.
            var previous = Directory.Exists(directory)
                ? Directory.GetFiles(directory, "driver_latency_*.html").Select(path => new FileInfo(path))
                    .Where(file => file.Length > 0 && file.Length <= MaxReportBytes)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Take(string.IsNullOrWhiteSpace(currentReport) ? MaxReports : MaxReports - 1)
                    .ToArray()
                : [];
            var reportCount = previous.Length + (string.IsNullOrWhiteSpace(currentReport) ? 0 : 1);
            // Recurrence needs two reports, so a lone report yields an empty string.
            if (reportCount < 2) return "";

            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(currentReport)) CountCandidates(currentReport, seen);
            foreach (var file in previous)
            {
                var text = File.ReadAllText(file.FullName);
                CountCandidates(WebUtility.HtmlDecode(text), seen);
            }

            // A driver recurs when it is flagged in two or more reports; ties in count are ordered
            // by name.
            var recurring = seen.Where(pair => pair.Value >= 2)
                .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).ToArray();
            var trendText = recurring.Length == 0
                ? "최근 검사들에서 같은 드라이버가 반복해서 눈에 띄지 않았습니다."
                : $"최근 {reportCount}회 중 반복 관찰: " +
                  string.Join(", ", recurring.Select(pair => WebUtility.HtmlEncode($"{pair.Key} ({pair.Value}회)"))) + ".";
            return "<section class='trend'><h2>최근 검사 추세</h2><p>" + trendText +
                   "</p><small>단발 값보다 같은 드라이버가 여러 검사에서 반복되는지가 더 중요합니다.</small></section>";
        }
        catch
        {
            // Any read or processing failure drops the whole section instead of throwing.
            return "";
        }
    }

    private static void CountCandidates(string text, IDictionary<string, int> seen)
    {
        var clean = WebUtility.HtmlDecode(text);
        // A driver listed twice in one report still adds only one count.
        var localSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in DriverLine.Matches(clean))
        {
            var driver = match.Groups[1].Value.Trim();
            if (string.IsNullOrWhiteSpace(driver) ||
                !double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var max) ||
                !long.TryParse(match.Groups[3].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var half) ||
                !long.TryParse(match.Groups[4].Value, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var one)) continue;
            // A driver is flagged when its max reaches 2.5ms, its 1.0ms count reaches 4, or its
            // 0.5ms count reaches 12. For example, a 3.000ms max is flagged even with counts of 1.
            if (max < 2.5 && one < 4 && half < 12) continue;
            localSeen.Add(driver);
        }
        foreach (var driver in localSeen)
        {
            // A driver not yet in the dictionary reads as 0, so it is stored as 1.
            seen.TryGetValue(driver, out var count);
            seen[driver] = count + 1;
        }
    }

    internal static bool RunSelfTest()
    {
        var directory = Path.Combine(Path.GetTempPath(), "LanrodorDriverHistorySelfTest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            const string report = " 1. dxgkrnl.sys (DirectX 커널)\n     최대 3.000ms | 누적 1ms | 호출 10회 | 0.5ms 이상 1회 · 1.0ms 이상 1회";
            File.WriteAllText(Path.Combine(directory, "driver_latency_20260719_1000.html"), report);
            // The saved file plus the same text as current gives two reports with one flagged
            // driver, while the null call sees one report and must return empty.
            var withCurrent = BuildHtml(directory, report);
            var withoutCurrent = BuildHtml(directory, null);
            return withCurrent.Contains("최근 2회 중 반복 관찰", StringComparison.Ordinal) &&
                   withCurrent.Contains("dxgkrnl.sys", StringComparison.OrdinalIgnoreCase) &&
                   string.IsNullOrEmpty(withoutCurrent);
        }
        finally
        {
            try { Directory.Delete(directory, true); } catch { /* best-effort test cleanup */ }
        }
    }
}
