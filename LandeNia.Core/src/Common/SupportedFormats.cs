using LandeNia.Core.Enums;

namespace LandeNia.Core.Common;

/// <summary>
/// The single mapping from file extension to <see cref="AssetType"/>. Scan, grid,
/// counts, filters and imports all resolve types through here, so there is exactly
/// one place that decides whether a file is supported and what kind it is.
/// </summary>
public static class SupportedFormats
{
    private static readonly Dictionary<string, AssetType> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = AssetType.Image,
        [".jpg"] = AssetType.Image,
        [".jpeg"] = AssetType.Image,
        [".webp"] = AssetType.Image,
        [".bmp"] = AssetType.Image,
        [".tif"] = AssetType.Image,
        [".tiff"] = AssetType.Image,
        [".dxf"] = AssetType.Dxf,
        [".svg"] = AssetType.Svg,
        [".psd"] = AssetType.Psd,
        [".pdf"] = AssetType.Pdf,
        [".ai"] = AssetType.Ai,
        [".eps"] = AssetType.Eps,
        [".stl"] = AssetType.Stl,
        [".obj"] = AssetType.Obj,
        [".3mf"] = AssetType.ThreeMf,
        [".gcode"] = AssetType.Gcode,
        [".nc"] = AssetType.Gcode,
        [".ngc"] = AssetType.Gcode,
        [".tap"] = AssetType.Gcode,
        [".lbrn"] = AssetType.Lightburn,
        [".lbrn2"] = AssetType.Lightburn,
        [".ezd"] = AssetType.Ezd,
        [".cdr"] = AssetType.Cdr,
        [".zip"] = AssetType.Archive,
        [".xcs"] = AssetType.Xcs,
        [".step"] = AssetType.Step,
        [".stp"] = AssetType.Step,
        [".heic"] = AssetType.Heic,
        [".heif"] = AssetType.Heic,
        [".dng"] = AssetType.Raw,
        [".cr2"] = AssetType.Raw,
        [".cr3"] = AssetType.Raw,
        [".nef"] = AssetType.Raw,
        [".arw"] = AssetType.Raw,
        [".orf"] = AssetType.Raw,
        [".rw2"] = AssetType.Raw,
        [".raf"] = AssetType.Raw,
        [".pef"] = AssetType.Raw,
        [".srw"] = AssetType.Raw,
        [".raw"] = AssetType.Raw,
        [".pes"] = AssetType.Embroidery,
        [".dst"] = AssetType.Embroidery,
        [".jef"] = AssetType.Embroidery,
        [".exp"] = AssetType.Embroidery,
        [".ttf"] = AssetType.Font,
        [".otf"] = AssetType.Font,
    };

    public static IReadOnlyCollection<string> Extensions => Map.Keys;

    public static bool IsSupported(string extension) =>
        !string.IsNullOrEmpty(extension) && Map.ContainsKey(extension);

    /// <summary>The resolved type, or <see cref="AssetType.Unknown"/> when unsupported.</summary>
    public static AssetType Resolve(string extension) =>
        !string.IsNullOrEmpty(extension) && Map.TryGetValue(extension, out var type)
            ? type
            : AssetType.Unknown;
}
