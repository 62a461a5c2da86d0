/* Stand-in for the IxMilia.Dxf package, which the registry does not serve: a small ASCII DXF reader and
   writer (group code/value pairs, invariant numbers) written from the members LandeNia's code calls. */
using IxMilia.Dxf.Blocks;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

/// <summary>
/// AutoCAD release a file declares in <c>$ACADVER</c>, ordered from oldest to newest.
/// </summary>
public enum DxfAcadVersion { R12, R13, R14, R2000, R2004, R2007, R2010, R2013, R2018 }

/// <summary>
/// Drawing units of <c>$INSUNITS</c>; the numbers are the header's own codes.
/// </summary>
public enum DxfUnits { Unitless = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

/// <summary>
/// A 3D point or vector.
/// </summary>
public readonly record struct DxfPoint(double X, double Y, double Z)
{
    /// <summary>Sets the axis a point code names: 1x is X, 2x is Y, 3x is Z.</summary>
    internal DxfPoint With(DxfCodePair p) => (p.Code / 10 % 10) switch
    {
        1 => this with { X = p.Double },
        2 => this with { Y = p.Double },
        _ => this with { Z = p.Double },
    };
}

/// <summary>
/// One group code and its value line as read (trailing blanks dropped).
/// </summary>
internal readonly record struct DxfCodePair(int Code, string Value)
{
    public double Double => double.Parse(Value, NumberStyles.Float, CultureInfo.InvariantCulture);
    public int Int => (int)Double;
    public string Text => Value.Trim();
}

/// <summary>
/// Header variables the callers use.
/// </summary>
public sealed class DxfHeader
{
    private static readonly string[] VersionCodes =
        ["AC1009", "AC1012", "AC1014", "AC1015", "AC1018", "AC1021", "AC1024", "AC1027", "AC1032"];

    /// <summary>Release from <c>$ACADVER</c>; a missing or unknown code reads as the oldest.</summary>
    public DxfAcadVersion Version { get; set; } = DxfAcadVersion.R12;

    /// <summary>Units from <c>$INSUNITS</c>.</summary>
    public DxfUnits DefaultDrawingUnits { get; set; } = DxfUnits.Unitless;

    internal string VersionCode => VersionCodes[(int)Version];

    internal static DxfAcadVersion ParseVersion(string code) => (DxfAcadVersion)Math.Max(0, Array.IndexOf(VersionCodes, code));
}

/// <summary>
/// One entry of the LAYER table.
/// </summary>
public sealed class DxfLayer(string name)
{
    public string Name { get; set; } = name;
}

/// <summary>
/// One record of the OBJECTS section, kept as read and written back unchanged.
/// </summary>
public sealed class DxfObject
{
    internal DxfObject(List<DxfCodePair> pairs) => Pairs = pairs;

    internal List<DxfCodePair> Pairs { get; }
}

/// <summary>
/// A DXF drawing: header, layers, blocks, entities in file order and the OBJECTS section.
/// </summary>
public sealed class DxfFile
{
    public DxfHeader Header { get; } = new();

    public List<DxfLayer> Layers { get; } = [];

    public List<DxfBlock> Blocks { get; } = [];

    public List<DxfEntity> Entities { get; } = [];

    public List<DxfObject> Objects { get; } = [];

    public static DxfFile Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>Reads an ASCII DXF; text that is not UTF-8 is read as Latin-1.</summary>
    public static DxfFile Load(Stream stream) => DxfReader.Read(stream);

    public void Save(string path, bool asText)
    {
        using var stream = File.Create(path);
        Save(stream, asText);
    }

    /// <summary>Writes ASCII DXF (the only form this stand-in writes); the stream stays open.</summary>
    public void Save(Stream stream, bool asText)
    {
        if (!asText)
        {
            throw new NotSupportedException("Only ASCII DXF is written.");
        }

        using var text = new StreamWriter(stream, new UTF8Encoding(false), 65536, leaveOpen: true);
        DxfWriter.Write(this, text);
    }
}
