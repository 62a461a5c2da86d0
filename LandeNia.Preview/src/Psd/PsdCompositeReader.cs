using SkiaSharp;

namespace LandeNia.Preview.Psd;

/// <summary>Decodes a PSD's merged composite, its longer edge at most <c>maxEdge</c>.</summary>
public interface IPsdCompositeReader
{
    SKBitmap? Read(string path, int maxEdge);
}

/// <summary>
/// Produces a bitmap of a PSD's flattened composite.
///
/// PSD files carry a small embedded thumbnail, but that thumbnail is frozen at
/// the size the file was last saved at and at whatever quality Photoshop chose.
/// It is not an acceptable preview.
///
/// The composite is stored after the layer section. The layer section itself has
/// to be hopped over rather than read, because interpreting its internal layout
/// is what makes this format hard.
///
/// The composite is stored planar and, for RLE images, with every scanline's
/// length listed in one table before the data that the lengths describe. So the
/// table has to be read first, then the data, into channel planes at the output
/// size rather than interleaved pixels.
/// </summary>
public sealed class PsdCompositeReader : IPsdCompositeReader
{
    private const int MaxDimension = 60000;
    private const int ModeGrayscale = 1;
    private const int ModeRgb = 3;
    private const int ModeCmyk = 4;

    public SKBitmap? Read(string path, int maxEdge)
    {
        using var fs = File.OpenRead(path);
        using var reader = new BinaryReader(fs);

        if (reader.ReadUInt32() != 0x53504238) return null;   // '8BPS'

        reader.ReadUInt16();                 // version
        reader.ReadBytes(6);                 // reserved
        var channels = ReadU16(reader);
        var height   = (int)ReadU32(reader);
        var width    = (int)ReadU32(reader);
        var depth    = ReadU16(reader);
        var mode     = ReadU16(reader);

        if (width <= 0 || height <= 0 || width > MaxDimension || height > MaxDimension) return null;
        if (depth != 8) return null;
        if (mode is not (ModeGrayscale or ModeRgb or ModeCmyk)) return null;

        Skip(fs, ReadU32(reader));           // colour mode data
        Skip(fs, ReadU32(reader));           // image resources
        Skip(fs, ReadU32(reader));           // layer and mask section

        if (fs.Position + 2 > fs.Length) return null;
        var compression = ReadU16(reader);
        if (compression > 1) return null;    // 0 raw, 1 RLE.

        var colourChannels = mode switch { ModeGrayscale => 1, ModeRgb => 3, _ => 4 };
        if (channels < colourChannels) return null;
        var hasAlpha = channels > colourChannels;
        var planeCount = hasAlpha ? colourChannels + 1 : colourChannels;

        var scale = Math.Max(1, (int)Math.Ceiling(Math.Max(height, width) / (double)maxEdge));
        var outWidth  = Math.Max(1, width  / scale);
        var outHeight = Math.Max(1, height / scale);

        var planes = compression == 1
            ? ReadRlePlanes(fs, reader, width, height, channels, planeCount, scale, outWidth, outHeight)
            : ReadRawPlanes(fs,          width, height, channels, planeCount, scale, outWidth, outHeight);

        return planes == null ? null : Compose(planes, mode, colourChannels, hasAlpha, outWidth, outHeight);
    }

    private static byte[][]? ReadRlePlanes(FileStream fs, BinaryReader reader,
        int width, int height, int channels, int planeCount, int scale, int outWidth, int outHeight)
    {
        var lengths = new ushort[channels * height];
        for (var i = 0; i < lengths.Length; i++)
        {
            if (fs.Position + 2 > fs.Length) return null;
            lengths[i] = ReadU16(reader);
        }

        var dataStart = fs.Position;
        var planes = new byte[planeCount][];
        var rowBuffer = new byte[width];

        for (var ch = 0; ch < planeCount; ch++)
        {
            planes[ch] = new byte[outWidth * outHeight];

            // A plane's data starts where the packed rows of all earlier planes end.
            var planeStart = dataStart;
            for (var i = 0; i < ch * height; i++) planeStart += lengths[i];

            var wantedRow = 0;
            var rowStart = planeStart;
            for (var row = 0; row < height && wantedRow < outHeight; row++)
            {
                var packed = lengths[ch * height + row];
                if (row == wantedRow * scale)
                {
                    if (rowStart + packed > fs.Length) return null;
                    fs.Seek(rowStart, SeekOrigin.Begin);
                    if (!UnpackBits(reader.ReadBytes(packed), rowBuffer)) return null;
                    SampleRow(rowBuffer, planes[ch], wantedRow, outWidth, scale, width);
                    wantedRow++;
                }
                rowStart += packed;
            }

            if (wantedRow == 0) return null;
            for (var row = wantedRow; row < outHeight; row++)
                Array.Copy(planes[ch], (wantedRow - 1) * outWidth, planes[ch], row * outWidth, outWidth);
        }

        return planes;
    }

    private static byte[][]? ReadRawPlanes(FileStream fs, int width, int height, int channels,
        int planeCount, int scale, int outWidth, int outHeight)
    {
        var planes = new byte[planeCount][];
        var rowBuffer = new byte[width];
        var planeSize = (long)width * height;
        var dataStart = fs.Position;

        for (var ch = 0; ch < planeCount; ch++)
        {
            planes[ch] = new byte[outWidth * outHeight];
            for (var row = 0; row < outHeight; row++)
            {
                var fileRow = Math.Min(height - 1, row * scale);
                var position = dataStart + ch * planeSize + (long)fileRow * width;
                if (position + width > fs.Length) return null;
                fs.Seek(position, SeekOrigin.Begin);
                fs.ReadExactly(rowBuffer, 0, width);
                SampleRow(rowBuffer, planes[ch], row, outWidth, scale, width);
            }
        }

        return planes;
    }

    private static void SampleRow(byte[] source, byte[] plane, int outY, int outWidth, int scale, int width)
    {
        var rowAt = outY * outWidth;
        for (var x = 0; x < outWidth; x++)
            plane[rowAt + x] = source[Math.Min(width - 1, x * scale)];
    }

    private static bool UnpackBits(byte[] packed, byte[] destination)
    {
        var i = 0; var o = 0;
        while (o < destination.Length)
        {
            if (i >= packed.Length) return false;
            var b = unchecked((sbyte)packed[i++]);
            if (b >= 0)
            {
                var count = b + 1;
                if (i + count > packed.Length || o + count > destination.Length) return false;
                Array.Copy(packed, i, destination, o, count);
                i += count; o += count;
            }
            else if (b != -128)
            {
                var repeat = 1 - b;
                if (i >= packed.Length || o + repeat > destination.Length) return false;
                var value = packed[i++];
                for (var n = 0; n < repeat; n++) destination[o++] = value;
            }
        }
        return true;
    }

    private static SKBitmap Compose(byte[][] planes, int colorMode, int colourChannels, bool hasAlpha, int width, int height)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var span = bitmap.GetPixelSpan();
        var pixels = new byte[span.Length];

        for (var i = 0; i < width * height; i++)
        {
            byte r, g, b;
            if (colorMode == ModeGrayscale)
            {
                var v = planes[0][i]; r = g = b = v;
            }
            else if (colorMode == ModeRgb)
            {
                r = planes[0][i]; g = planes[1][i]; b = planes[2][i];
            }
            else
            {
                // Adobe writes CMYK channels inverted, so larger means less ink and
                // the product of a channel and black approximates the RGB value.
                var c = planes[0][i]; var m = planes[1][i]; var y = planes[2][i]; var k = planes[3][i];
                r = (byte)(c * k / 255);
                g = (byte)(m * k / 255);
                b = (byte)(y * k / 255);
            }

            if (hasAlpha)
            {
                var a = planes[colourChannels][i];
                r = (byte)((r * a + 255 * (255 - a)) / 255);
                g = (byte)((g * a + 255 * (255 - a)) / 255);
                b = (byte)((b * a + 255 * (255 - a)) / 255);
            }

            var o = i * 4;
            pixels[o] = b; pixels[o + 1] = g; pixels[o + 2] = r; pixels[o + 3] = 255;
        }

        pixels.CopyTo(span);
        return bitmap;
    }

    private static void Skip(FileStream fs, uint length) => fs.Seek(length, SeekOrigin.Current);

    private static ushort ReadU16(BinaryReader r) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(r.ReadBytes(2));

    private static uint ReadU32(BinaryReader r) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(r.ReadBytes(4));
}
