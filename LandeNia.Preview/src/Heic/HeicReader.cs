/*
 * Reads a HEIF file's brand and image size without decoding pixels, by walking its box tree from
 * the start of the file. Read opens the file and calls WalkBoxes over the whole length. WalkBoxes
 * reads each box header, handles ftyp and ispe boxes, and descends only into the meta, iprp and
 * ipco containers. A single box counter is shared by reference across every level, and a depth
 * limit caps nesting. The brand comes from the first ftyp box. The dimensions come from whichever
 * ispe box has the largest area.
 */
using System.Buffers.Binary;
using System.Text;

namespace LandeNia.Preview.Heic;

public sealed class HeicModel
{
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// "heic", "heix", "mif1", "msf1", "hvc1", "heim"…
    public string? Brand { get; set; }
}

/// <summary>Reads a HEIF container's brand and dimensions.</summary>
public interface IHeicReader
{
    HeicModel Read(string path);
}

/// Walks the HEIF box tree to metadata only: ftyp brand + the largest ispe's dimensions.
public sealed class HeicReader : IHeicReader
{
    /// <summary>
    /// These limits bound the work on malformed or hostile nesting: at most six levels below the
    /// top and 4096 box headers in total.
    /// </summary>
    private const int MaxDepth = 6;
    private const int MaxBoxes = 4096;
    /// <summary>
    /// Only these box types are descended into; any other box is skipped whole by jumping to its
    /// end.
    /// </summary>
    private static readonly HashSet<string> Containers = new(StringComparer.Ordinal)
    {
        "meta", "iprp", "ipco"
    };

    public HeicModel Read(string path)
    {
        var model = new HeicModel();
        using var stream = File.OpenRead(path);
        var end = stream.Length;
        var boxes = 0;
        // The counter is passed by ref so the 4096-box cap applies to the whole tree, not to each
        // level.
        WalkBoxes(stream, 0, end, 0, model, ref boxes);
        return model;
    }

    private void WalkBoxes(FileStream stream, long start, long end, int depth, HeicModel model, ref int boxes)
    {
        if (depth > MaxDepth) return;
        var pos = start;
        var buf = new byte[8];
        // Each box needs at least an 8-byte header, so fewer remaining bytes ends the walk at this
        // level.
        while (pos + 8 <= end && boxes < MaxBoxes)
        {
            boxes++;
            stream.Position = pos;
            if (!ReadExactly(stream, buf, 8)) return;
            // The first four bytes are a big-endian size, where 1 means a 64-bit size follows and
            // 0 means the box runs to the end of the enclosing range.
            ulong size = BinaryPrimitives.ReadUInt32BigEndian(buf);
            var type = Encoding.ASCII.GetString(buf, 4, 4);
            long headerLen = 8;
            if (size == 1)
            {
                var ext = new byte[8];
                if (!ReadExactly(stream, ext, 8)) return;
                size = BinaryPrimitives.ReadUInt64BigEndian(ext);
                headerLen = 16;
            }
            else if (size == 0) size = (ulong)(end - pos);

            // A size smaller than its header or past the range end stops this level entirely
            // rather than skipping the box. For a box at 100 with size 24: boxStart is 108, boxEnd
            // is 124, and the next box is read at 124.
            if (size < (ulong)headerLen || size > (ulong)(end - pos)) return;
            var boxStart = pos + headerLen;
            var boxEnd = pos + (long)size;

            if (type == "ftyp")
            {
                // ??= keeps the brand of the first ftyp box found.
                model.Brand ??= ReadBrand(stream, boxStart, boxEnd);
            }
            else if (type == "ispe")
            {
                ReadIspe(stream, boxStart, boxEnd, model);
            }
            else if (Containers.Contains(type))
            {
                // meta starts with 4 bytes of version and flags before its child boxes, so they
                // are skipped.
                long childStart = type == "meta" ? boxStart + 4 : boxStart; // meta is a full box
                if (childStart < boxEnd)
                    WalkBoxes(stream, childStart, boxEnd, depth + 1, model, ref boxes);
            }

            pos = boxEnd;
        }
    }

    private static string? ReadBrand(FileStream stream, long start, long end)
    {
        // The major brand is the first 4 bytes of the ftyp payload.
        if (end - start < 4) return null;
        stream.Position = start;
        var buf = new byte[4];
        if (!ReadExactly(stream, buf, 4)) return null;
        // Nulls and spaces are trimmed from the four-character code.
        return Encoding.ASCII.GetString(buf).Trim('\0', ' ');
    }

    private static void ReadIspe(FileStream stream, long start, long end, HeicModel model)
    {
        // An ispe payload holds 4 bytes of version and flags, then a 32-bit width and a 32-bit
        // height.
        if (end - start < 12) return;
        stream.Position = start;
        var buf = new byte[12];
        if (!ReadExactly(stream, buf, 12)) return;
        // The cast to int makes values above int.MaxValue negative, so they fail the w > 0 test
        // below.
        var w = (int)BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(4, 4));
        var h = (int)BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(8, 4));
        // Tiles and thumbnails carry their own ispe; the primary image is the largest.
        if (w > 0 && h > 0 && (long)w * h > (long)(model.Width ?? 0) * (model.Height ?? 0)) { model.Width = w; model.Height = h; }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked; it returns false if the stream
    /// ends first.
    /// </summary>
    private static bool ReadExactly(Stream stream, byte[] buffer, int count)
    {
        var offset = 0;
        while (offset < count)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
