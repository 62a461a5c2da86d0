/*
 * Holds a toolpath summary for a parser to fill in: move counters, units, a segment list, and
 * X/Y/Z extents that grow as points are passed to Include and IncludeZ.
 */
namespace LandeNia.Preview.Gcode;

/// One toolpath segment; Travel marks a non-working move.
public readonly record struct GcodeSegment(double X1, double Y1, double X2, double Y2, bool Travel);

/// G-code toolpath summary: line and move counts plus the X/Y/Z bounds.
public sealed class GcodeModel
{
    /// <summary>
    /// The minimums start at MaxValue and the maximums at MinValue, so the first Include sets both
    /// ends and HasBounds stays false until then.
    /// </summary>
    public double MinX { get; set; } = double.MaxValue;
    public double MinY { get; set; } = double.MaxValue;
    public double MaxX { get; set; } = double.MinValue;
    public double MaxY { get; set; } = double.MinValue;
    public double MinZ { get; set; } = double.MaxValue;
    public double MaxZ { get; set; } = double.MinValue;
    public int LineCount { get; set; }
    public int CuttingMoves { get; set; }
    public int RapidMoves { get; set; }
    public int ArcMoves { get; set; }
    public string Units { get; set; } = "mm";
    /// <summary>
    /// Only X and Y decide HasBounds, so MinZ and MaxZ keep their starting values if IncludeZ is
    /// never called.
    /// </summary>
    public bool HasBounds => MaxX >= MinX && MaxY >= MinY;
    public double Width => HasBounds ? MaxX - MinX : 0;
    public double Height => HasBounds ? MaxY - MinY : 0;

    public List<GcodeSegment> Segments { get; } = new();

    /// <summary>
    /// After Include(3, 5) and Include(-1, 2), MinX is -1 and MaxX is 3, so Width is 4 and Height
    /// is 3.
    /// </summary>
    public void Include(double x, double y)
    {
        if (x < MinX) MinX = x; if (x > MaxX) MaxX = x;
        if (y < MinY) MinY = y; if (y > MaxY) MaxY = y;
    }

    public void IncludeZ(double z)
    {
        if (z < MinZ) MinZ = z; if (z > MaxZ) MaxZ = z;
    }
}
