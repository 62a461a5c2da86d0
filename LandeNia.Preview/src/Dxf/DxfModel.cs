// A point in the drawing's native units: the one DXFFix.Core's Transform2D maps.
global using Pt = DXFFix.Core.Pt;
using System.Collections.Generic;

namespace LandeNia.Preview.Dxf;

/// <summary>
/// One planar curve as a point list, with a flag for closed curves.
/// </summary>
public sealed record DxfPolyline(IReadOnlyList<Pt> Points, bool Closed);

/// <summary>
/// One HATCH boundary flattened to polyline loops.
/// </summary>
public sealed record HatchFill(IReadOnlyList<IReadOnlyList<Pt>> Loops);

/// <summary>
/// A parsed DXF drawing: geometry collected into polylines and hatch loops plus
/// bounds over the points actually contributed, the declared unit, layer names
/// and per-type entity tallies.
/// </summary>
public sealed class DxfModel
{
    public string Version { get; set; }
    public string Units { get; set; }

    public double MinX { get; private set; }
    public double MinY { get; private set; }
    public double MaxX { get; private set; }
    public double MaxY { get; private set; }
    public bool HasBounds { get; private set; }

    /// <summary>Number of entities parsed.</summary>
    public int EntityCount { get; set; }

    /// <summary>Layer names.</summary>
    public List<string> Layers { get; } = new();

    /// <summary>Per-type entity tally ("LINE": 120 …).</summary>
    public Dictionary<string, int> EntityTypeCounts { get; } = new();

    public double Width => HasBounds ? MaxX - MinX : 0;
    public double Height => HasBounds ? MaxY - MinY : 0;

    /// <summary>Extends the bounds; only finite point coordinates contribute.</summary>
    public void Include(Pt p)
    {
        if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))
            return;
        if (!HasBounds)
        {
            MinX = MaxX = p.X;
            MinY = MaxY = p.Y;
            HasBounds = true;
        }
        else
        {
            if (p.X < MinX) MinX = p.X;
            if (p.X > MaxX) MaxX = p.X;
            if (p.Y < MinY) MinY = p.Y;
            if (p.Y > MaxY) MaxY = p.Y;
        }
    }

    public void CountEntity(string type)
    {
        EntityTypeCounts[type] = EntityTypeCounts.GetValueOrDefault(type) + 1;
    }

    /// <summary>All polylines, in drawing (entity) order.</summary>
    public List<DxfPolyline> Polylines { get; } = new();

    /// <summary>All HATCH boundary loops, in drawing (entity) order.</summary>
    public List<HatchFill> Hatches { get; } = new();
}
