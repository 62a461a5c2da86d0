using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandeNia.Preview.Mesh;

namespace LandeNia.Preview.Stl;

/// <summary>An STL triangle soup; <see cref="IsBinary"/> tells which encoding was read.</summary>
public sealed class StlModel : MeshModel
{
    public bool IsBinary { get; set; }
}

/// <summary>Reads an STL file.</summary>
public interface IStlReader
{
    StlModel Read(string path);
}

/// <summary>
/// Reads an STL file into a triangle soup, accepting both the binary and ASCII
/// encodings.
/// </summary>
/// <remarks>
/// The two are not distinguished by a flag but by content, and the usual ASCII
/// sniff—look for "solid"—fails on real files, since many binary exporters
/// begin their header with that word. The reliable test is length: binary STL
/// is a fixed 80-byte header, a 4-byte triangle count, and 50 bytes per
/// triangle, so a file is binary exactly when it is that long.
/// </remarks>
public sealed class StlReader : IStlReader
{
    /// <inheritdoc />
    public StlModel Read(string path)
    {
        long length = new FileInfo(path).Length;
        var model = new StlModel();

        // The claimed triangle count from byte 80, or zero when the file is too
        // short to hold one, which sends the reader down the ASCII path.
        uint triangles = 0;
        using (var stream = File.OpenRead(path))
        {
            var header = new byte[84];
            if (stream.Read(header, 0, 84) >= 84)
                triangles = BitConverter.ToUInt32(header, 80);
        }

        long expected = 80 + 4 + (long)triangles * 50;

        if (length == expected && triangles > 0)
            ReadBinary(path, triangles, model);
        else
            ReadAscii(path, model);

        return model;
    }

    /// <summary>
    /// Reads fixed 50-byte records—normal, three vertices, attribute word—
    /// little-endian, as the format stores them.
    /// </summary>
    private static void ReadBinary(string path, uint count, StlModel model)
    {
        model.IsBinary = true;

        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        stream.Seek(84, SeekOrigin.Begin);

        for (uint i = 0; i < count; i++)
        {
            // The stored normal is deliberately discarded: orientation is
            // recomputed from winding at render time, which is both what a
            // viewer wants and immune to the many files that write it as zero.
            reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle();

            Vec3 a = ReadVec(reader);
            Vec3 b = ReadVec(reader);
            Vec3 c = ReadVec(reader);

            reader.ReadUInt16();

            Add(model, a, b, c);
        }
    }

    private static Vec3 ReadVec(BinaryReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// Parses the whitespace-delimited "vertex x y z" lines and groups every
    /// three into a triangle. The keyword match stays on spans, so only the
    /// vertex lines are turned into strings and split.
    /// </summary>
    private static void ReadAscii(string path, StlModel model)
    {
        var current = new List<Vec3>(3);

        foreach (string raw in File.ReadLines(path))
        {
            ReadOnlySpan<char> line = raw.AsSpan().Trim();
            if (!line.StartsWith("vertex")) continue;

            // "vertex" followed by exactly three numbers.
            string[] parts = line.ToString().Split((char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4) continue;

            if (!TryDouble(parts[1], out double x) ||
                !TryDouble(parts[2], out double y) ||
                !TryDouble(parts[3], out double z)) continue;

            current.Add(new Vec3(x, y, z));
            if (current.Count == 3)
            {
                Add(model, current[0], current[1], current[2]);
                current.Clear();
            }
        }
    }

    private static bool TryDouble(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private static void Add(StlModel model, Vec3 a, Vec3 b, Vec3 c)
    {
        model.Triangles.Add(new Triangle(a, b, c));
        model.Include(a);
        model.Include(b);
        model.Include(c);
    }
}
