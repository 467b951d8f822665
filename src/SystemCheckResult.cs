namespace PubgLatencyOptimizer;

/// <summary>
/// 시스템 진단 단계별 결과와, 이로부터 계산되는 상태별 개수 및 LegacyIssues 같은 파생 값입니다.
/// </summary>
internal sealed record SystemCheckResult(IReadOnlyList<SystemCheckStageResult> Stages)
{
    public int NormalCount => Stages.Count(stage => stage.Status == SystemCheckStatus.Normal);
    public int WarningCount => Stages.Count(stage => stage.Status == SystemCheckStatus.Warning);
    public int UnavailableCount => Stages.Count(stage => stage.Status == SystemCheckStatus.Unavailable);
    public int NotApplicableCount => Stages.Count(stage => stage.Status == SystemCheckStatus.NotApplicable);

    /// <summary>
    /// 기존 최적화/적용 화면과의 호환을 위한 파생 목록입니다. 확인 불가는 warning으로
    /// 바꾸지 않고 별도 안전 항목으로 표시합니다.
    /// </summary>
    public IReadOnlyList<string> LegacyIssues
    {
        get
        {
            // Only Warning stages contribute findings, so a Warning stage with empty Findings adds
            // nothing. Empty Stages yields an empty list.
            var issues = Stages.Where(stage => stage.Status == SystemCheckStatus.Warning)
                .SelectMany(stage => stage.Findings)
                .ToList();
            // Unavailable stages add their names to one note rather than their findings. Names
            // differing only in case are listed once.
            var unavailable = Stages.Where(stage => stage.Status == SystemCheckStatus.Unavailable)
                .Select(stage => stage.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (unavailable.Length > 0)
                issues.Add($"[진단 미완료] 다음 항목은 상태를 확인하지 못했습니다: {string.Join(", ", unavailable)}. 문제 없음으로 단정하지 않았으며 자세한 원인은 errors.log에 기록했습니다.");
            // Findings repeated across stages, or differing only in case, appear once.
            return issues.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}

internal sealed record SystemCheckStageResult(
    string Key,
    string Name,
    SystemCheckStatus Status,
    string Summary,
    IReadOnlyList<string> Findings);
