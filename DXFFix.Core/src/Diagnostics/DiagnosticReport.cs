using System.Collections.Generic;
using System.Linq;

namespace DXFFix.Core.Diagnostics;

/// <summary>
/// Severity of a finding, least severe first. Verdict reads the worst severity, so the order of
/// Findings does not matter.
/// </summary>
public enum Severity { Ok, Info, Warning, Error }

public enum CheckId { OpenContours, Duplicates, Units }

/// <summary>Code stable d'un finding, indépendant de la langue.</summary>
public enum FindingKind
{
    Unknown,
    OpenContours,
    ClosableGaps,
    DuplicatePaths,
    MicroPaths,
    UnitsMissing,
    UnitsSuspicious,
}

/// <summary>
/// Count is null when a finding carries no number; the analyzer always sets it.
/// Count is the number of occurrences this finding stands for, not a single item.
/// </summary>
public sealed record Finding(CheckId Check, Severity Severity, string Message, int? Count = null,
    FindingKind Kind = FindingKind.Unknown);

/// <summary>
/// Rapport de diagnostic — sortie structurée de l'analyse DXF.
/// Porté depuis <c>DiagnosticReport</c> de <c>models.py</c>.
/// </summary>
public sealed class DiagnosticReport
{
    public IReadOnlyList<Finding> Findings { get; }

    public DiagnosticReport(IEnumerable<Finding> findings)
    {
        // Copied once, so later changes to the source sequence do not affect the report.
        Findings = findings.ToList();
    }

    /// <summary>Verdict global pour l'atelier (FR).</summary>
    public string Verdict
    {
        get
        {
            // Any Error outweighs every Warning; with no findings at all the verdict is
            // "Conforme".
            if (Findings.Any(f => f.Severity == Severity.Error)) return "Non conforme";
            if (Findings.Any(f => f.Severity == Severity.Warning)) return "Conforme avec réserves";
            return "Conforme";
        }
    }

    /// <summary>
    /// Ok findings are excluded, so their counts never add to the issue total.
    /// </summary>
    public int TotalIssues => Findings.Where(f => f.Severity != Severity.Ok).Sum(f => f.Count ?? 0);
    /// <summary>
    /// Sums counts for every finding of the check, whatever its severity, including Ok.
    /// </summary>
    public int CountFor(CheckId id) => Findings.Where(f => f.Check == id).Sum(f => f.Count ?? 0);
    public bool HasIssues => TotalIssues > 0;
}
