using System.Linq;

namespace LandeNia.Preview.Embroidery;

/// <summary>
/// One needle point: its position, whether it is a jump (travel) move, and its thread colour
/// index.
/// </summary>
public readonly record struct StitchPoint(double X, double Y, bool Jump, int Color);

/// <summary>
/// One parsed embroidery file as needle points grouped by numbered thread colours.
/// Native coordinates are 0.1 mm; the bounding box is tracked in the same units.
/// </summary>
public sealed class EmbroideryModel
{
    public List<StitchPoint> Stitches { get; } = new();
    public int ColorCount { get; set; } = 1;
    /// <summary>"DST", "EXP", "JEF" or "PES".</summary>
    public string Format { get; set; } = "";

    private double _minX, _minY, _maxX, _maxY;
    private bool _hasBounds;

    public bool HasBounds => _hasBounds;
    public double MinX => _minX;
    public double MinY => _minY;
    public double Width => _hasBounds ? _maxX - _minX : 0;
    public double Height => _hasBounds ? _maxY - _minY : 0;
    public double WidthMm => Width / 10.0;
    public double HeightMm => Height / 10.0;

    /// <summary>Number of penetrating (non-jump) needle points.</summary>
    public int StitchCount => Stitches.Count(s => !s.Jump);

    public void Add(double x, double y, bool jump, int color)
    {
        Stitches.Add(new StitchPoint(x, y, jump, color));
        if (!_hasBounds)
        {
            _minX = _maxX = x;
            _minY = _maxY = y;
            _hasBounds = true;
            return;
        }
        if (x < _minX) _minX = x;
        if (x > _maxX) _maxX = x;
        if (y < _minY) _minY = y;
        if (y > _maxY) _maxY = y;
    }
}
