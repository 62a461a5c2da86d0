using System.Buffers.Binary;
using System.IO;

namespace LandeNia.Preview.Embroidery;

/// <summary>Reads an embroidery stitch file.</summary>
public interface IEmbroideryReader
{
    EmbroideryModel Read(string path);
}

/// <summary>
/// Decodes DST (the dominant exchange format), EXP, JEF and PES stitch files into an
/// <see cref="EmbroideryModel"/>. Bounded by a hard stitch cap for robustness against
/// corrupt or adversarial input.
/// </summary>
public sealed class EmbroideryReader : IEmbroideryReader
{
    /// <summary>Hard cap on decoded stitches.</summary>
    private const int MaxStitches = 2_000_000;

    public EmbroideryModel Read(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var model = new EmbroideryModel { Format = ext.TrimStart('.').ToUpperInvariant() };

        switch (ext)
        {
            case ".dst": ReadDst(bytes, model); break;
            case ".exp": ReadExp(bytes, model); break;
            case ".jef": ReadJef(bytes, model); break;
            case ".pes": ReadPes(bytes, model); break;
        }
        return model;
    }

    // --------------------------------------------------------------------- DST
    // Tajima DST: 512-byte ASCII header, then 3-byte records in 0.1 mm units.

    private static void ReadDst(byte[] b, EmbroideryModel model)
    {
        double x = 0, y = 0;
        int color = 0;
        for (int p = 512; p + 3 <= b.Length; p += 3)
        {
            int b0 = b[p], b1 = b[p + 1], b2 = b[p + 2];
            if (b2 == 0xF3) break;                      // end-of-design
            var (dx, dy) = DecodeDst(b0, b1, b2);
            bool colorChange = (b2 & 0xC3) == 0xC3;          // colour-change code
            bool jump = (b2 & 0x83) == 0x83;            // move (no stitch this step)
            x += dx;
            y += dy;
            if (colorChange) { color++; model.ColorCount = color + 1; }
            model.Add(x, y, jump || colorChange, color);
            if (model.Stitches.Count >= MaxStitches) break;
        }
    }

    /// <summary>Decodes a 3-byte DST record into its signed displacement (balanced ternary).</summary>
    private static (int Dx, int Dy) DecodeDst(int b0, int b1, int b2)
    {
        int dx = 0;
        if ((b0 & 0x01) != 0) dx += 1;
        if ((b0 & 0x02) != 0) dx -= 1;
        if ((b0 & 0x04) != 0) dx += 9;
        if ((b0 & 0x08) != 0) dx -= 9;
        if ((b1 & 0x01) != 0) dx += 3;
        if ((b1 & 0x02) != 0) dx -= 3;
        if ((b1 & 0x04) != 0) dx += 27;
        if ((b1 & 0x08) != 0) dx -= 27;
        if ((b2 & 0x04) != 0) dx += 81;
        if ((b2 & 0x08) != 0) dx -= 81;

        int dy = 0;
        if ((b0 & 0x80) != 0) dy += 1;
        if ((b0 & 0x40) != 0) dy -= 1;
        if ((b0 & 0x20) != 0) dy += 9;
        if ((b0 & 0x10) != 0) dy -= 9;
        if ((b1 & 0x80) != 0) dy += 3;
        if ((b1 & 0x40) != 0) dy -= 3;
        if ((b1 & 0x20) != 0) dy += 27;
        if ((b1 & 0x10) != 0) dy -= 27;
        if ((b2 & 0x20) != 0) dy += 81;
        if ((b2 & 0x10) != 0) dy -= 81;
        return (dx, dy);
    }

    // --------------------------------------------------------------------- EXP
    // Bare ±127 byte deltas, DST 0.1 mm units, two-byte move escape (0x80, flags).

    private static void ReadExp(byte[] b, EmbroideryModel model)
    {
        double x = 0, y = 0;
        int color = 0;
        int p = 0;
        while (p + 1 < b.Length)
        {
            if (b[p] == 0x80)                         // escape: explicit move / color change
            {
                byte flags = b[p + 1];
                p += 2;
                bool jump = (flags & 0x04) != 0;
                if ((flags & 0x01) != 0) { color++; model.ColorCount = color + 1; jump = true; }
                if (p + 1 >= b.Length) break;
                x += (sbyte)b[p];
                y += (sbyte)b[p + 1];
                p += 2;
                model.Add(x, y, jump, color);
            }
            else
            {
                x += (sbyte)b[p];
                y += (sbyte)b[p + 1];
                p += 2;
                model.Add(x, y, false, color);
                if (model.Stitches.Count >= MaxStitches) break;
            }
        }
    }

    // --------------------------------------------------------------------- JEF
    // Janome: little-endian header (data offset at 0, colour count at 24), then
    // two-byte signed deltas with 0x80 command escapes.

    private static void ReadJef(byte[] b, EmbroideryModel model)
    {
        if (b.Length < 116) return;
        int start = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(0, 4));
        int colors = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(24, 4));
        model.ColorCount = Math.Clamp(colors, 1, 512);
        if (start <= 0 || start >= b.Length) start = 0x74;

        double x = 0, y = 0;
        int color = 0;
        int p = start;
        while (p + 1 < b.Length)
        {
            byte b0 = b[p], b1 = b[p + 1];
            if (b0 == 0x80)                            // extended command
            {
                p += 2;
                if ((b1 & 0x01) != 0)                  // colour change
                {
                    color++;
                }
                else if (b1 == 0x10)                   // end
                {
                    break;
                }
                // fall through: the next two bytes are a displacement
                if (p + 1 >= b.Length) break;
                x += (sbyte)b[p];
                y += (sbyte)b[p + 1];
                p += 2;
                model.Add(x, y, true, color);
            }
            else
            {
                x += (sbyte)b[p];
                y += (sbyte)b[p + 1];
                p += 2;
                model.Add(x, y, false, color);
                if (model.Stitches.Count >= MaxStitches) break;
            }
        }
    }

    // --------------------------------------------------------------------- PES
    // The PEC section offset is at bytes 8..11.
    // We decode the PEC stitch-position stream; graphics are not rendered.

    private static void ReadPes(byte[] b, EmbroideryModel model)
    {
        if (b.Length < 12) return;
        int pec = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8, 4));
        if (pec <= 0 || pec + 532 >= b.Length) return;

        // Colour count byte at offset 48 of the PEC section.
        byte colorCountByte = b[pec + 48];
        model.ColorCount = colorCountByte + 1;
        // The stitch stream starts 20 bytes into the graphics block that follows the 512-byte header.
        DecodePec(b, pec + 532, model);
    }

    /// <summary>Decodes the PEC stitch stream from <paramref name="start"/> until the end marker.</summary>
    private static void DecodePec(byte[] b, int start, EmbroideryModel model)
    {
        double x = 0, y = 0;
        int color = 0;
        int p = start;

        while (p + 1 < b.Length)
        {
            int b0 = b[p], b1 = b[p + 1];
            if (b0 == 0xFF && b1 == 0x00) break;       // end of stitch data

            // Two-byte colour-change marker.
            if (b0 == 0xFE && b1 == 0xB0)
            {
                p += 3;                                // FE B0 + skip byte
                color++;
                model.ColorCount = Math.Max(model.ColorCount, color + 1);
                continue;
            }

            bool jump = false;
            int dx;
            if ((b0 & 0x80) != 0)                      // long form, 12-bit signed
            {
                dx = ((b0 & 0x0F) << 8) | b1;
                if ((dx & 0x800) != 0) dx -= 0x1000;
                if ((b0 & 0x30) != 0) jump = true;    // 0x10 jump, 0x20 trim
                p += 2;
                if (p >= b.Length) break;
                b1 = b[p];                             // dy is the next byte either way
                p += 1;
            }
            else
            {
                dx = b0;
                if ((dx & 0x40) != 0) dx -= 0x80;
                p += 2;
            }

            int dy;
            if ((b1 & 0x80) != 0)                      // second long form, 12-bit signed
            {
                if (p >= b.Length) break;
                byte b2 = b[p];
                p += 1;
                dy = ((b1 & 0x0F) << 8) | b2;
                if ((dy & 0x800) != 0) dy -= 0x1000;
                if ((b1 & 0x30) != 0) jump = true;
            }
            else
            {
                dy = b1;
                if ((dy & 0x40) != 0) dy -= 0x80;
            }

            x += dx;
            y -= dy;                                   // PEC y grows upward
            model.Add(x, y, jump, color);
            if (model.Stitches.Count >= MaxStitches) break;
        }
    }
}
