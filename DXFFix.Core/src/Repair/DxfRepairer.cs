using IxMilia.Dxf;
using IxMilia.Dxf.Entities;

using DXFFix.Core.Diagnostics;
using DXFFix.Core.Dxf;
using DXFFix.Core.Explode;

namespace DXFFix.Core.Repair;

/// <summary>
/// What to fix. Each flag is independently toggleable.
/// </summary>
public sealed class RepairOptions
{
    public bool RemoveMicro { get; init; } = true;
    public bool RemoveDuplicates { get; init; } = true;
    public bool CloseNearContours { get; init; } = false;
    public bool Explode { get; init; } = false;
    /// <summary>
    /// When set, this unit value is stamped into the header.
    /// Metadata only; does not affect geometry.
    /// </summary>
    public DxfUnits? SetUnits { get; init; } = null;
}

public sealed record RepairResult(int MicroRemoved, int DuplicatesRemoved, int ContoursClosed, int GapsBridged, bool UnitsSet)
{
    /// <summary>
    /// Setting units counts as one change regardless of the value written.
    /// </summary>
    public int TotalChanges => MicroRemoved + DuplicatesRemoved + ContoursClosed + GapsBridged + (UnitsSet ? 1 : 0);
}

public sealed class DxfRepairer
{
    public RepairResult Repair(DxfDocument doc, RepairOptions options, string outputPath, Tolerances? tolerances = null)
    {
        var (file, result) = Apply(doc, options, tolerances);
        DxfIo.SaveResilient(file, outputPath);
        return result;
    }

    public (RepairResult, DxfDocument) RepairToDocument(DxfDocument doc, RepairOptions options, Tolerances? tolerances = null)
    {
        var (file, result) = Apply(doc, options, tolerances);
        return (result, DxfDocument.From(file, doc.Path));
    }

    public static void Save(DxfDocument doc, string outputPath) =>
        DxfIo.SaveResilient(doc.File, outputPath);

    private static (DxfFile, RepairResult) Apply(DxfDocument doc, RepairOptions options, Tolerances? tolerances)
    {
        var tol = tolerances ?? Tolerances.Default;

        // 1) Work on a clone so the original is untouched.
        DxfFile work = DxfIo.Clone(doc.File);

        // 2) Optional: explode inserts into plain primitives.
        if (options.Explode)
            DxfExploder.ExplodeInto(work);

        // 3) Flatten into primitives for geometric decisions.
        var flattened = new List<Primitive>();
        foreach (var e in work.Entities)
        {
            var p = PrimitiveFactory.Create(e, Transform2D.Identity);
            if (p is not null) flattened.Add(p);
        }

        // 4) MICRO SEGMENTS — always-safe removals.
        int microRemoved = 0, dupRemoved = 0, closed = 0;
        var remove = new HashSet<DxfEntity>();

        var keep = new List<Primitive>();
        foreach (var p in flattened)
        {
            // Primitives without a source entity are dropped here, so later steps can dereference
            // Source.
            if (p.Source is null) continue;
            if (options.RemoveMicro && p.Length < tol.Micro)
            {
                remove.Add(p.Source);
                microRemoved++;
            }
            else keep.Add(p);
        }

        // 5) DUPLICATES — second, indistinguishable copy.
        if (options.RemoveDuplicates)
        {
            // Flags are indexed like keep, so keep must not change between this call and the loop.
            var dupFlags = DuplicateFinder.Flags(keep, tol);
            for (int i = 0; i < keep.Count; i++)
                if (dupFlags[i]) { remove.Add(keep[i].Source!); dupRemoved++; }
        }

        // 6) CLOSE-NEAR-CONTOURS. Entities whose own ends lie within the gap
        //    tolerance are closed first; remaining open ends are then bridged.
        int gapsBridged = 0;
        var selfClosed = new HashSet<DxfEntity>();
        if (options.CloseNearContours)
        {
            // contour closure marks closed on source entities we keep
            foreach (var p in keep)
            {
                // Already-closed primitives, sourceless ones and those marked for removal are
                // skipped, so a duplicate never gets closed.
                if (p.Closed || p.Source is null || remove.Contains(p.Source)) continue;
                var d = p.Start.DistanceTo(p.End);
                // Ends closer than Snap already count as touching and are left alone; only gaps in
                // (Snap, Gap] get closed.
                if (d > tol.Snap && d <= tol.Gap && TryClose(p.Source))
                {
                    closed++;
                    // Entities closed here are kept out of the gap bridging, so their ends are not
                    // also joined to neighbours.
                    selfClosed.Add(p.Source);
                }
            }
            // Bridging runs after micro and duplicate removal, so it only sees ends of entities
            // that will remain in the file.
            gapsBridged = BridgeGaps(work, keep, remove, selfClosed, tol);
        }

        // 7) Delete dead entities from the file.
        foreach (var dead in remove)
            work.Entities.Remove(dead);

        // 8) Stamp units in header metadata.
        bool unitsSet = false;
        if (options.SetUnits is DxfUnits u)
        {
            work.Header.DefaultDrawingUnits = u;
            unitsSet = true;
        }

        return (work, new RepairResult(microRemoved, dupRemoved, closed, gapsBridged, unitsSet));
    }

    // ---- helpers ------------------------------------------------------

    /// <summary>
    /// Bridge gaps: degree-1 node pairs within the Gap tolerance.
    /// Uses the spatial hash via snapped keys.
    /// </summary>
    private static int BridgeGaps(DxfFile file, List<Primitive> survivors, HashSet<DxfEntity> removed, HashSet<DxfEntity> selfClosed, Tolerances tol)
    {
        // Build degree map from survivor unclosed chains.
        var nodePt = new Dictionary<(long,long), Pt>();
        var degree = new Dictionary<(long,long), int>();
        void Bump(Pt p)
        {
            var k = Key(p, tol);
            // Of several points sharing a cell, only the last one seen is kept as the node
            // position.
            nodePt[k] = p;
            degree[k] = degree.GetValueOrDefault(k) + 1;
        }

        foreach (var p in survivors)
        {
            if (p.Source is null || p.Closed) continue;
            // Micro segments are skipped even when RemoveMicro is off, so their ends never count
            // toward degree.
            if (p.Length < tol.Micro) continue;
            if (removed.Contains(p.Source) || selfClosed.Contains(p.Source)) continue;
            Bump(p.Start);
            Bump(p.End);
        }

        // A node touched by exactly one end is an open end; two ends in one cell count as
        // connected.
        var dangling = degree.Where(kv => kv.Value == 1).Select(kv => nodePt[kv.Key]).ToList();

        // Pair dangling nodes that are within the Gap tolerance.
        var used = new bool[dangling.Count];
        int bridged = 0;
        // Greedy pairing: each open end joins the first unused partner in list order within Gap,
        // not the nearest one.
        for (int i = 0; i < dangling.Count; i++)
        {
            if (used[i]) continue;
            for (int j = i + 1; j < dangling.Count; j++)
            {
                if (used[j]) continue;
                var d = dangling[i].DistanceTo(dangling[j]);
                if (d > tol.Snap && d <= tol.Gap)
                {
                    file.Entities.Add(new DxfLine(
                        new DxfPoint(dangling[i].X, dangling[i].Y, 0),
                        new DxfPoint(dangling[j].X, dangling[j].Y, 0)));
                    // Both ends are marked so no end receives more than one bridge.
                    used[i] = used[j] = true;
                    bridged++;
                    break;
                }
            }
        }
        return bridged;
    }

    private static bool TryClose(DxfEntity entity)
    {
        switch (entity)
        {
            // Fewer than three vertices cannot enclose an area, so such entities are not closed
            // and do not count.
            case DxfLwPolyline lw when lw.Vertices.Count >= 3:
                lw.IsClosed = true;
                return true;
            case DxfPolyline pl when pl.Vertices.Count >= 3:
                pl.IsClosed = true;
                return true;
            case DxfSpline sp when sp.ControlPoints.Count >= 3:
                sp.IsClosed = true;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Cells here are Snap wide, unlike SpatialKey, where the caller chooses the width.
    /// </summary>
    private static (long, long) Key(Pt p, Tolerances tol) => ((long)Math.Round(p.X / tol.Snap), (long)Math.Round(p.Y / tol.Snap));

    /// <summary>Create a default output path next to the input.</summary>
    public static string SuggestOutputPath(string inputPath)
    {
        var dir = Path.GetDirectoryName(inputPath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(inputPath);
        // The extension is always replaced with ".dxf", so a file named "a.DXF" becomes
        // "a_fixed.dxf".
        return Path.Combine(dir, name + "_fixed.dxf");
    }
}

/// <summary>Thrown when a repaired DXF cannot be written to disk.</summary>
public sealed class DxfWriteException : Exception
{
    public DxfWriteException(string message, Exception inner) : base(message, inner) { }
}
