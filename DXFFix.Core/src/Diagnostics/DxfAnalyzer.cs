/*
 * Runs three checks in a fixed order and collects their findings into one DiagnosticReport: open
 * contours with closable gaps, then duplicate and tiny paths, then units. For the open-contour
 * check, primitive endpoints are merged into nodes by snapping them to grid cells of size Snap.
 * Open ends are nodes touched by exactly one edge, and a union-find groups them into connected
 * contours. ProblemPrimitives splits the primitives into tiny and non-tiny exactly as
 * DuplicatesAndUseless does, so the primitives it returns for rendering match the reported counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DXFFix.Core.Dxf;

namespace DXFFix.Core.Diagnostics;

/// <summary>
/// Diagnostique un DXF : contours ouverts, écarts refermables,
/// doublons/inutiles, unités. Porte <c>open_contours</c>, <c>duplicates</c>,
/// <c>units</c> de <c>cli.py</c>.
/// </summary>
public sealed class DxfAnalyzer
{
    /// <summary>
    /// A size is suspicious when it is above 10000 or positive but below 1, in the file's declared
    /// units.
    /// </summary>
    private const double SuspiciousMax = 10000.0;
    private const double SuspiciousMin = 1.0;

    public DiagnosticReport Analyze(DxfDocument doc, Tolerances? tolerances = null)
    {
        // A null argument yields a fresh default Tolerances instance on each call.
        var tol = tolerances ?? Tolerances.Default;
        var findings = new List<Finding>();
        findings.AddRange(OpenContoursAndGaps(doc, tol));
        findings.AddRange(DuplicatesAndUseless(doc, tol));
        findings.AddRange(Units(doc));
        return new DiagnosticReport(findings);
    }

    /// <summary>
    /// Primitives « à corriger » (micro/dégénérés + doublons), pour le rendu.
    /// </summary>
    public IReadOnlyList<Primitive> ProblemPrimitives(DxfDocument doc, Tolerances? tolerances = null)
    {
        var tol = tolerances ?? Tolerances.Default;
        var res = new List<Primitive>();
        // Tiny primitives come first in the result, and then the duplicates.
        foreach (var p in doc.Primitives.Where(p => p.Length < tol.Micro)) res.Add(p);
        var nonMicro = doc.Primitives.Where(p => p.Length >= tol.Micro).ToList();
        // Duplicates are searched only among non-tiny primitives, so dup[i] refers to nonMicro[i].
        var dup = DuplicateFinder.Flags(nonMicro, tol);
        for (var i = 0; i < nonMicro.Count; i++) if (dup[i]) res.Add(nonMicro[i]);
        return res;
    }

    /// <summary>
    /// Graphe des extrémités (nœuds fusionnés à <see cref="Tolerances.Snap"/>) :
    /// les nœuds de degré 1 sont des extrémités ouvertes, regroupées par composante.
    /// </summary>
    private static IEnumerable<Finding> OpenContoursAndGaps(DxfDocument doc, Tolerances tol)
    {
        var nodeIds = new Dictionary<(long, long), int>();
        var nodePt = new List<Pt>();

        // Points in the same SpatialKey cell share one id. The first point seen in a cell becomes
        // that node's position, and ids are given out in order, so nodePt[id] is that node's
        // point.
        int NodeId(Pt pt)
        {
            var key = SpatialKey.Cell(pt, tol.Snap);
            if (!nodeIds.TryGetValue(key, out var id))
            {
                id = nodeIds.Count;
                nodeIds[key] = id;
                nodePt.Add(pt);
            }
            return id;
        }

        var edges = new List<(int, int)>();
        var degree = new Dictionary<int, int>();
        foreach (var p in doc.Primitives)
        {
            // Closed and tiny primitives add no endpoints, so they can never create open ends.
            if (p.Closed || p.Length < tol.Micro) continue;
            var a = NodeId(p.Start);
            var b = NodeId(p.End);
            // A primitive whose two ends fall in the same cell adds no edge and no degree.
            if (a == b) continue;
            edges.Add((a, b));
            degree[a] = degree.GetValueOrDefault(a) + 1;
            degree[b] = degree.GetValueOrDefault(b) + 1;
        }
        if (edges.Count == 0) yield break;

        var uf = new UnionFind(nodeIds.Count);
        foreach (var (a, b) in edges) uf.Union(a, b);

        // Only degree-1 nodes count as open ends, so branch points of degree 3 or more do not. For
        // example, a lone segment gives two degree-1 nodes in one component, which is reported as
        // 1 open contour.
        var endpoints = degree.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
        var openContours = endpoints.Select(n => uf.Find(n)).Distinct().Count();
        if (openContours > 0)
            yield return new Finding(CheckId.OpenContours, Severity.Warning,
                $"{openContours} contour(s) ouvert(s)", openContours,
                FindingKind.OpenContours);

        // Pairs of open ends are counted, not ends. Three open ends that are all within Gap of
        // each other give 3 gaps.
        var gaps = 0;
        for (var i = 0; i < endpoints.Count; i++)
        {
            for (var j = i + 1; j < endpoints.Count; j++)
            {
                var d = nodePt[endpoints[i]].DistanceTo(nodePt[endpoints[j]]);
                if (d > tol.Snap && d <= tol.Gap) gaps++;
            }
        }
        if (gaps > 0)
            yield return new Finding(CheckId.OpenContours, Severity.Error,
                $"{gaps} écart(s) refermable(s) (≤ {tol.Gap})",
                gaps, FindingKind.ClosableGaps);
    }

    private sealed class UnionFind(int n)
    {
        private readonly int[] _parent = Enumerable.Range(0, n).ToArray();
        /// <summary>
        /// The recursive lookup also compresses the path, pointing each visited node straight at
        /// its root.
        /// </summary>
        public int Find(int x) => _parent[x] == x ? x : _parent[x] = Find(_parent[x]);
        /// <summary>
        /// There is no ranking here: the root of a is always attached under the root of b.
        /// </summary>
        public void Union(int a, int b) { var ra = Find(a); var rb = Find(b); if (ra != rb) _parent[ra] = rb; }
    }

    private static IEnumerable<Finding> DuplicatesAndUseless(DxfDocument doc, Tolerances tol)
    {
        var micro = doc.Primitives.Count(p => p.Length < tol.Micro);
        var nonMicro = doc.Primitives.Where(p => p.Length >= tol.Micro).ToList();
        var flags = DuplicateFinder.Flags(nonMicro, tol);
        var duplicates = flags.Count(f => f);
        if (duplicates > 0)
            yield return new Finding(CheckId.Duplicates, Severity.Warning,
                $"{duplicates} tracé(s) en double", duplicates, FindingKind.DuplicatePaths);
        if (micro > 0)
            yield return new Finding(CheckId.Duplicates, Severity.Warning,
                $"{micro} tracé(s) minuscule(s) / longueur nulle", micro, FindingKind.MicroPaths);
    }

    private static IEnumerable<Finding> Units(DxfDocument doc)
    {
        if (doc.IsUnitless)
        {
            yield return new Finding(CheckId.Units, Severity.Warning,
                "Fichier sans unité déclarée ($INSUNITS = 0)", 1, FindingKind.UnitsMissing);
            yield break;
        }
        // && binds tighter than ||, so a MaxDimension of 0 is never flagged, while 0.5 or 12000
        // are.
        if (doc.HasBounds && (doc.MaxDimension > SuspiciousMax || doc.MaxDimension > 0 && doc.MaxDimension < SuspiciousMin))
            yield return new Finding(CheckId.Units, Severity.Warning,
                $"Taille suspecte pour l'atelier ({doc.MaxDimension:0.##} {doc.RawUnits})", 1,
                FindingKind.UnitsSuspicious);
    }
}
