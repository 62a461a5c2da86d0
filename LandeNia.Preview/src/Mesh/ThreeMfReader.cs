/*
 * Reads a 3MF zip package into a mesh model plus a few counts. Read opens the archive and first
 * pulls an embedded PNG thumbnail. It then streams the first entry whose name ends in
 * 3dmodel.model through an XmlReader. During that read, each mesh element restarts the vertex
 * list. Each triangle indexes into the current list and is passed to model.Add. Object elements
 * and the model's unit are recorded along the way.
 */
using System.IO.Compression;
using System.Xml;

namespace LandeNia.Preview.Mesh;

public sealed class ThreeMfModel : MeshModel
{
    public int VertexCount { get; set; }
    public int ObjectCount { get; set; }
    public string? Unit { get; set; }
    public byte[]? Thumbnail { get; set; }
}

/// <summary>Reads a 3MF package.</summary>
public interface IThreeMfReader
{
    ThreeMfModel Read(string path);
}

/// 3MF is an OPC zip: 3D/3dmodel.model holds meshes; Metadata/thumbnail.png is the embedded preview.
public sealed class ThreeMfReader : IThreeMfReader
{
    /// <summary>
    /// Caps the stored vertices per mesh; the list is cleared at each mesh element.
    /// </summary>
    private const int MaxVertices = 4_000_000;
    /// <summary>
    /// Thumbnails larger than 8 MiB uncompressed are not read.
    /// </summary>
    private const long MaxThumbnailBytes = 8L * 1024 * 1024;

    public ThreeMfModel Read(string path)
    {
        var model = new ThreeMfModel();
        using var archive = ZipFile.OpenRead(path);
        model.Thumbnail = TryReadThumbnail(archive);
        // The match is case-insensitive and can be at any path inside the archive; the first such
        // entry wins.
        var entry = archive.Entries.FirstOrDefault(e =>
            e.FullName.EndsWith("3dmodel.model", StringComparison.OrdinalIgnoreCase));
        if (entry is null) return model;
        using var stream = entry.Open();
        ReadModelXml(stream, model);
        return model;
    }

    private static byte[]? TryReadThumbnail(ZipArchive archive)
    {
        // The exact Metadata/thumbnail.png path is preferred; otherwise any PNG under Metadata/ is
        // used.
        var entry = archive.Entries.FirstOrDefault(e =>
                        e.FullName.Equals("Metadata/thumbnail.png", StringComparison.OrdinalIgnoreCase))
                    ?? archive.Entries.FirstOrDefault(e =>
                        e.FullName.StartsWith("Metadata/", StringComparison.OrdinalIgnoreCase) &&
                        e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
        // The entry's uncompressed Length is checked before opening, so empty or oversized
        // thumbnails are never read.
        if (entry is null || entry.Length > MaxThumbnailBytes || entry.Length == 0) return null;
        try
        {
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.Length > 0 ? ms.ToArray() : null;
        }
        catch { return null; }
    }

    private static void ReadModelXml(Stream stream, ThreeMfModel model)
    {
        // With DTDs prohibited and no resolver, a DTD in the model file makes the reader throw
        // instead of being processed.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true
        };
        using var reader = XmlReader.Create(stream, settings);
        var vertices = new List<Vec3>();
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;
            switch (reader.LocalName)
            {
                case "model":
                    model.Unit ??= reader.GetAttribute("unit");
                    break;
                case "object":
                    model.ObjectCount++;
                    break;
                case "mesh":
                    // Triangle indices refer to vertices within their own mesh, so the list
                    // restarts here.
                    vertices.Clear();
                    break;
                case "vertex":
                    // A vertex with a missing or unparsable coordinate, or one past the cap, is
                    // not added.
                    if (vertices.Count < MaxVertices
                        && TryDouble(reader.GetAttribute("x"), out var vx)
                        && TryDouble(reader.GetAttribute("y"), out var vy)
                        && TryDouble(reader.GetAttribute("z"), out var vz))
                    {
                        vertices.Add(new Vec3(vx, vy, vz));
                        // VertexCount keeps a running total over all meshes, while the list holds
                        // only the current one.
                        model.VertexCount++;
                    }
                    break;
                case "triangle":
                    // A triangle is dropped if any of its three indices fails to parse or is out
                    // of range.
                    if (TryIndex(reader.GetAttribute("v1"), vertices.Count, out var i1)
                        && TryIndex(reader.GetAttribute("v2"), vertices.Count, out var i2)
                        && TryIndex(reader.GetAttribute("v3"), vertices.Count, out var i3))
                    {
                        model.Add(vertices[i1], vertices[i2], vertices[i3]);
                    }
                    break;
            }
        }
    }

    private static bool TryDouble(string? text, out double value) =>
        double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    private static bool TryIndex(string? text, int count, out int index)
    {
        index = -1;
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var raw)) return false;
        // Indices are 0-based: with 5 vertices, "4" is accepted and "5" or "-1" is rejected.
        if (raw < 0 || raw >= count) return false;
        index = raw;
        return true;
    }
}
