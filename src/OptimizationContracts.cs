/*
 * Immutable records describing optimization outcomes: per-setting receipt items with before,
 * current and recommended values, and a verification result grouping those items with any issues
 * found.
 */
using System;
using System.Collections.Generic;

namespace PubgLatencyOptimizer;

internal sealed record OptimizationReceiptItem(
    string Category,
    string Name,
    string BeforeValue,
    string CurrentValue,
    string RecommendedValue,
    string Description,
    string RestoreDescription,
    OptimizationReceiptStatus Status)
{
    public bool HasStoredOriginal { get; init; }
}

internal sealed record OptimizationVerificationResult(int CheckedCount, IReadOnlyList<string> Issues)
{
    /// <summary>
    /// Passes only when Issues is empty, whatever CheckedCount is.
    /// </summary>
    public bool Passed => Issues.Count == 0;
    public IReadOnlyList<OptimizationReceiptItem> Items { get; init; } = Array.Empty<OptimizationReceiptItem>();
    public int RestoreRecordCount { get; init; }
    public bool OptimizationEnabled { get; init; }
}
