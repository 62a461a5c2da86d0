namespace LandeNia.Core.Enums;

/// <summary>
/// The kind of asset, derived strictly from its file extension.
/// This is a contract: format support is defined by extension, never by content.
/// </summary>
public enum AssetType
{
    /// <summary>The extension is not supported, or could not be determined.</summary>
    Unknown = 0,

    /// <summary>Raster image: .png, .jpg, .jpeg, .webp, .bmp, .tif, .tiff.</summary>
    Image,

    /// <summary>CAD drawing: .dxf.</summary>
    Dxf,

    /// <summary>Vector graphic: .svg.</summary>
    Svg,

    /// <summary>Photoshop file: .psd.</summary>
    Psd,

    /// <summary>Document: .pdf.</summary>
    Pdf,

    /// <summary>Adobe Illustrator file: .ai.</summary>
    Ai,

    /// <summary>Encapsulated PostScript: .eps.</summary>
    Eps,

    /// <summary>Mesh: .stl.</summary>
    Stl,

    /// <summary>Mesh: .obj.</summary>
    Obj,

    /// <summary>3MF manufacturing package: .3mf.</summary>
    ThreeMf,

    /// <summary>CNC toolpath: .gcode, .nc, .ngc, .tap.</summary>
    Gcode,

    /// <summary>LightBurn project: .lbrn, .lbrn2.</summary>
    Lightburn,

    /// <summary>Laser marking project: .ezd.</summary>
    Ezd,

    /// <summary>CorelDRAW file: .cdr.</summary>
    Cdr,

    /// <summary>ZIP archive: .zip.</summary>
    Archive,

    /// <summary>xTool Creative Space project: .xcs.</summary>
    Xcs,

    /// <summary>STEP CAD model: .step, .stp.</summary>
    Step,

    /// <summary>Apple image container: .heic, .heif.</summary>
    Heic,

    /// <summary>Camera RAW file: .dng, .cr2, .cr3, .nef, .arw, .orf, .rw2, .raf, .pef, .srw, .raw.</summary>
    Raw,

    /// <summary>Embroidery machine file: .pes, .dst, .jef, .exp.</summary>
    Embroidery,

    /// <summary>Vector font: .ttf, .otf.</summary>
    Font,

    /// <summary>Any other file (asset without a specific format).</summary>
    Other,
}
