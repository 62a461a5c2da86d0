using System.Globalization;

namespace LandeNia.Preview.Gcode;

/// <summary>Reads a G-code file into its toolpath.</summary>
public interface IGcodeReader
{
    GcodeModel Read(string path);
}

/// <summary>
/// Parses ISO 6983 G-code: G0/G1 rapid and feed moves, G2/G3 arcs (approximated), absolute and
/// incremental positioning, unit detection. Tool paths are flattened to XY; Z moves contribute
/// to the Z range only.
/// </summary>
public sealed class GcodeReader : IGcodeReader
{
    // Keep the retained model bounded on pathological inputs.
    private const int MaxSegments = 400_000;
    private const int ArcSteps = 16;

    public GcodeModel Read(string path)
    {
        var model = new GcodeModel();
        double cx = 0, cy = 0, cz = 0;
        bool absolute = true;
        int motion = -1;
        bool started = false;

        foreach (string raw in File.ReadLines(path))
        {
            model.LineCount++;
            string line = Strip(raw);
            if (line.Length == 0) continue;

            double? nx = null, ny = null, nz = null, i = null, j = null, r = null;
            foreach ((char letter, double value) in Words(line))
            {
                switch (letter)
                {
                    case 'G':
                        // A decimal code such as G91.1 (arc-centre mode) is not the whole code it rounds to.
                        if (value != Math.Floor(value)) break;
                        int gi = (int)Math.Round(value);
                        if (gi is 0 or 1 or 2 or 3) motion = gi;
                        else if (gi == 90) absolute = true;
                        else if (gi == 91) absolute = false;
                        else if (gi == 20) model.Units = "in";
                        else if (gi == 21) model.Units = "mm";
                        break;
                    case 'X': nx = value; break;
                    case 'Y': ny = value; break;
                    case 'Z': nz = value; break;
                    case 'I': i = value; break;
                    case 'J': j = value; break;
                    case 'R': r = value; break;
                    default: continue;
                }
            }

            if (motion < 0) continue;
            // An arc with only its centre offsets is a full circle back to the current point.
            if (nx is null && ny is null && nz is null && (motion < 2 || i is null && j is null)) continue;

            double x = nx is null ? cx : (absolute ? nx.Value : cx + nx.Value);
            double y = ny is null ? cy : (absolute ? ny.Value : cy + ny.Value);
            double z = nz is null ? cz : (absolute ? nz.Value : cz + nz.Value);
            bool rapid = motion == 0;

            if (!started)
            {
                // The first move with X or Y establishes the start point only; a Z-only move leaves it unset.
                if (nx is not null || ny is not null) { model.Include(x, y); started = true; }
            }
            else if (motion is 2 or 3)
            {
                if (i is not null || j is not null || r is not null)
                {
                    if (i is null && j is null) (i, j) = CentreFromRadius(cx, cy, x, y, r!.Value, motion == 2);
                    EmitArc(model, cx, cy, x, y, i ?? 0, j ?? 0, motion == 2);
                    model.ArcMoves++;
                }
                else if (model.Segments.Count < MaxSegments)
                {
                    model.Segments.Add(new GcodeSegment(cx, cy, x, y, rapid));
                    model.Include(cx, cy);
                    model.Include(x, y);
                }
            }
            else if (model.Segments.Count < MaxSegments)
            {
                model.Segments.Add(new GcodeSegment(cx, cy, x, y, rapid));
                model.Include(cx, cy);
                model.Include(x, y);
            }

            if (rapid) model.RapidMoves++; else model.CuttingMoves++;
            model.IncludeZ(z);
            cx = x; cy = y; cz = z;
        }

        return model;
    }

    /// <summary>Flattens a center-offset G2/G3 into straight segments.</summary>
    private static void EmitArc(GcodeModel model, double x0, double y0, double x1, double y1,
        double i, double j, bool clockwise)
    {
        double cx = x0 + i, cy = y0 + j;
        double radius = Math.Sqrt(i * i + j * j);
        if (radius < 1e-9 || double.IsNaN(radius))
        {
            model.Segments.Add(new GcodeSegment(x0, y0, x1, y1, false));
            model.Include(x0, y0); model.Include(x1, y1);
            return;
        }

        double start = Math.Atan2(y0 - cy, x0 - cx);
        double end = Math.Atan2(y1 - cy, x1 - cx);
        double sweep = end - start;
        if (clockwise && sweep > 0) sweep -= Math.PI * 2;
        if (!clockwise && sweep < 0) sweep += Math.PI * 2;
        if (Math.Abs(sweep) < 1e-9) sweep = clockwise ? -Math.PI * 2 : Math.PI * 2;

        double px = x0, py = y0;
        model.Include(px, py);
        for (int step = 1; step <= ArcSteps; step++)
        {
            double t = start + sweep * step / ArcSteps;
            double nx = cx + radius * Math.Cos(t), ny = cy + radius * Math.Sin(t);
            if (model.Segments.Count < MaxSegments)
                model.Segments.Add(new GcodeSegment(px, py, nx, ny, false));
            model.Include(nx, ny);
            px = nx; py = ny;
        }
    }

    /// <summary>The I/J centre offset of an R-form arc: on the chord's right for G2, its left for
    /// G3, and the other side when R is negative (the arc longer than a half turn).</summary>
    private static (double I, double J) CentreFromRadius(double x0, double y0, double x1, double y1,
        double r, bool clockwise)
    {
        double dx = x1 - x0, dy = y1 - y0, d = Math.Sqrt(dx * dx + dy * dy);
        if (d < 1e-9) return (0, 0);
        double h = Math.Sqrt(Math.Max(0, r * r - d * d / 4)) * (clockwise == r > 0 ? -1 : 1);
        return (dx / 2 - h * dy / d, dy / 2 + h * dx / d);
    }

    /// <summary>Removes (parenthesised) and ;-to-end comments.</summary>
    private static string Strip(string raw)
    {
        int semi = raw.IndexOf(';');
        string line = semi >= 0 ? raw[..semi] : raw;
        while (true)
        {
            int open = line.IndexOf('(');
            if (open < 0) break;
            int close = line.IndexOf(')', open + 1);
            line = close < 0 ? line[..open] : line.Remove(open, close - open + 1);
        }
        return line.Trim();
    }

    private static IEnumerable<(char Letter, double Value)> Words(string line)
    {
        for (int p = 0; p < line.Length; p++)
        {
            char c = char.ToUpperInvariant(line[p]);
            if (c is < 'A' or > 'Z') continue;
            int start = p + 1, end = start;
            while (end < line.Length && (char.IsDigit(line[end]) || line[end] is '+' or '-' or '.'))
                end++;
            if (end > start && double.TryParse(line.AsSpan(start, end - start),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                yield return (c, v);
            p = end - 1;
        }
    }
}
