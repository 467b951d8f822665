/*
 * Runs four of the program's built-in self-tests as separate xUnit facts, each passing only when
 * that self-test returns true.
 */
namespace PubgLatencyOptimizer.Tests;

/// <summary>The program's built-in self-tests, called as Program.RunSelfTests calls them.</summary>
public sealed class SelfTestTests
{
    [Fact]
    public void DiagnosticHtmlReportSelfTestPasses() => Assert.True(DiagnosticHtmlReport.RunSelfTest());

    [Fact]
    public void DriverLatencyHistorySelfTestPasses() => Assert.True(DriverLatencyHistory.RunSelfTest());

    [Fact]
    public void OptimizationEffectValidationSelfTestPasses() => Assert.True(OptimizationEffectValidation.RunSelfTest());

    /// <summary>
    /// The restore accounting check is a method on OptimizationVerifier, not a type of its own.
    /// </summary>
    [Fact]
    public void RestoreAccountingSelfTestPasses() => Assert.True(OptimizationVerifier.RunRestoreAccountingSelfTest());
}
