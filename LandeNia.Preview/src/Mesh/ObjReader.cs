/*
 * Reads a Wavefront OBJ file line by line into a mesh model. It collects vertex positions up to a
 * cap. Each face line is turned into a triangle fan over those vertices, and every triangle is
 * passed to model.Add. Group and object lines are counted, and the first mtllib name is kept.
 * Lines of any other kind are ignored.
 */
namespace LandeNia.Preview.Mesh;

public sealed class ObjModel : MeshModel
{
    public int VertexCount { get; set; }
    public int FaceCount { get; set; }
    public int GroupCount { get; set; }
    public string? MaterialLibrary { get; set; }
}

/// <summary>Reads a Wavefront OBJ file.</summary>
public interface IObjReader
{
    ObjModel Read(string path);
}

/// Minimal Wavefront OBJ reader: v x y z, f with ≥3 vertices (fan triangulation).
public sealed class ObjReader : IObjReader
{
    /// <summary>
    /// Vertices past this cap are not stored, so faces that refer to them fail the index check and
    /// add nothing more.
    /// </summary>
    private const int MaxVertices = 4_000_000;

    public ObjModel Read(string path)
    {
        var model = new ObjModel();
        var vertices = new List<Vec3>();
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.AsSpan().Trim();
            if (line.IsEmpty || line[0] == '#') continue;
            // Requiring a space or tab after 'v' keeps vn and vt lines out.
            if (line[0] == 'v' && line.Length > 1 && (line[1] == ' ' || line[1] == '\t'))
            {
                if (vertices.Count >= MaxVertices) continue;
                if (TryReadVertex(line[2..], out var v)) vertices.Add(v);
                continue;
            }
            if (line[0] == 'f' && line.Length > 1 && (line[1] == ' ' || line[1] == '\t'))
            {
                AddFace(line[2..], vertices, model);
                continue;
            }
            // Both g and o lines add to GroupCount, but only when a space follows, not a tab.
            if (line.StartsWith("g ") || line.StartsWith("o "))
            {
                model.GroupCount++;
                continue;
            }
            if (line.StartsWith("mtllib "))
                model.MaterialLibrary ??= line[7..].Trim().ToString();
        }
        // This counts the stored vertices, not the v lines in the file.
        model.VertexCount = vertices.Count;
        return model;
    }

    private static bool TryReadVertex(ReadOnlySpan<char> rest, out Vec3 v)
    {
        v = default;
        Span<double> coords = stackalloc double[3];
        var n = 0;
        foreach (var r in SplitWhitespace(rest))
        {
            // Tokens after the third, such as a w value, are ignored.
            if (n == 3) break;
            if (!double.TryParse(rest[r], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d)) return false;
            coords[n++] = d;
        }
        // Fewer than three numbers, or any of the first three not being a number, rejects the
        // line.
        if (n < 3) return false;
        v = new Vec3(coords[0], coords[1], coords[2]);
        return true;
    }

    private static void AddFace(ReadOnlySpan<char> rest, List<Vec3> vertices, ObjModel model)
    {
        // Fan triangulation keeps the first vertex fixed. For "f 1 2 3 4" it adds triangles
        // (1,2,3) and (1,3,4), and FaceCount goes up by one.
        var n = 0; var first = 0; var prev = 0;
        foreach (var r in SplitWhitespace(rest))
        {
            var token = rest[r];
            var slash = token.IndexOf('/');
            // Texture and normal indices after a slash are dropped, so "5/2/7" reads as 5.
            if (slash >= 0) token = token[..slash];
            if (!int.TryParse(token, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var idx)) return;
            // Positive indices are 1-based and negative ones count back from the end: with 10
            // vertices, -1 maps to 9 and 1 maps to 0. Index 0 maps to -1 and is rejected.
            var abs = idx < 0 ? vertices.Count + idx : idx - 1;
            // A bad index ends the face: triangles already added stay, but FaceCount is not
            // incremented.
            if (abs < 0 || abs >= vertices.Count) return; // references beyond parsed vertices
            if (n == 0) first = abs;
            else if (n == 1) prev = abs;
            else { model.Add(vertices[first], vertices[prev], vertices[abs]); prev = abs; }
            n++;
        }
        if (n >= 3) model.FaceCount++;
    }

    private static List<Range> SplitWhitespace(ReadOnlySpan<char> span)
    {
        var ranges = new List<Range>();
        var start = -1;
        for (var i = 0; i < span.Length; i++)
        {
            // Only space, tab and carriage return separate tokens.
            var ws = span[i] is ' ' or '\t' or '\r';
            if (!ws && start < 0) start = i;
            else if (ws && start >= 0) { ranges.Add(start..i); start = -1; }
        }
        if (start >= 0) ranges.Add(start..span.Length);
        return ranges;
    }
}
