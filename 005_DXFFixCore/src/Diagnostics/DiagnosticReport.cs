namespace DXFFix.Core.Diagnostics;

/// <summary>
/// Count is the number of occurrences this finding stands for, not a single item.
/// </summary>
public sealed record Finding(CheckId Check, Severity Severity, string Message, int Count, FindingKind Kind = FindingKind.Unknown);

public sealed class DiagnosticReport
{
    public DiagnosticReport(IReadOnlyList<Finding> findings) => Findings = findings;
    public IReadOnlyList<Finding> Findings { get; }
    /// <summary>
    /// Ok findings are excluded, so their counts never add to the issue total.
    /// </summary>
    public int TotalIssues => Findings.Where(f => f.Severity != Severity.Ok).Sum(f => f.Count);
    /// <summary>
    /// Sums counts for every finding of the check, whatever its severity, including Ok.
    /// </summary>
    public int CountFor(CheckId id) => Findings.Where(f => f.Check == id).Sum(f => f.Count);
    public bool HasIssues => TotalIssues > 0;
}
