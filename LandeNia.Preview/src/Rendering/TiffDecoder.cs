using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace LandeNia.Preview.Rendering;

/// <summary>
/// Decodes TIFF natively via LibTiff.NET, bypassing SkiaSharp's encoded-image path, since SkiaSharp does not decode TIFF.
/// </summary>
internal static class TiffDecoder
{
    /// <summary>Decoder budget: a hostile TIFF header can declare gigapixel dimensions, and the raster is allocated at width*height ints.</summary>
    private const int MaxPixels = 80_000_000;

    /// <summary>Decodes a TIFF buffer to a bitmap; returns null if it is not a decodable TIFF.</summary>
    public static SKBitmap? Decode(byte[] bytes)
    {
        Tiff.SetErrorHandler(new SilentErrorHandler());
        using var stream = new MemoryStream(bytes, writable: false);
        using Tiff? tiff = Tiff.ClientOpen("preview", "r", stream, new TiffStream());
        if (tiff is null)
            return null;
        int width = GetInt(tiff, TiffTag.IMAGEWIDTH);
        int height = GetInt(tiff, TiffTag.IMAGELENGTH);
        if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
            return null;

        var raster = new int[width * height];
        if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT, stopOnError: false))
            return null;

        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        Span<byte> pixels = bitmap.GetPixelSpan();
        // LibTiff yields ABGR per int (red in the low byte); Skia Rgba8888 wants R,G,B,A.
        var output = new byte[pixels.Length];
        for (int i = 0; i < raster.Length; i++)
        {
            int v = raster[i];
            int o = i * 4;
            output[o + 0] = (byte)Tiff.GetR(v); // R
            output[o + 1] = (byte)Tiff.GetG(v); // G
            output[o + 2] = (byte)Tiff.GetB(v); // B
            output[o + 3] = (byte)Tiff.GetA(v); // A
        }
        output.CopyTo(pixels);
        return bitmap;
    }

    /// <summary>Reads and decodes a TIFF file from disk; returns null if the file is unreadable or not a decodable TIFF.</summary>
    public static SKBitmap? Decode(string path)
    {
        try
        {
            return Decode(File.ReadAllBytes(path));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static int GetInt(Tiff tiff, TiffTag tag)
    {
        FieldValue[] values = tiff.GetField(tag);
        if (values == null || values.Length <= 0)
            return 0;
        return values[0].ToInt();
    }

    // LibTiff's default handler writes errors and warnings to the console. Failures are reported through
    // ReadRGBAImageOriented's return value instead, so this handler stays silent.
    private sealed class SilentErrorHandler : TiffErrorHandler
    {
        public override void ErrorHandler(Tiff tif, string method, string format, params object[] args) { }
        public override void ErrorHandlerExt(Tiff tif, object client, string method, string format, params object[] args) { }
        public override void WarningHandler(Tiff tif, string method, string format, params object[] args) { }
        public override void WarningHandlerExt(Tiff tif, object client, string method, string format, params object[] args) { }
    }
}
