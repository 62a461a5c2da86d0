using System.IO;
using System.Text;

namespace LandeNia.Preview.Raw;

/// <summary>Reads a camera RAW file's embedded preview and tags.</summary>
public interface IRawReader
{
    RawModel Read(string path);
}

/// <summary>
/// Reads the metadata and embedded preview out of camera RAW files.
///
/// RAW is difficult in three ways and this reader deals with all of them.
///
/// Three wrappers. RAF (Fujifilm) is its own format, with the preview at a fixed
/// offset. NEF, CR2 and DNG are all TIFF underneath. CR3 is ISOBMFF. The TIFF
/// family is handled by one IFD walker and the other two do not pretend.
///
/// Several previews, of which only the largest is wanted. A camera RAW file holds
/// a small thumbnail, a preview and the full JPEG side by side. Every tag
/// occurrence is visited and the largest embedded image is kept.
///
/// Loops. TIFF carries next-IFD pointers in both directions and there is nothing
/// preventing an IFD from pointing at itself. Visited offsets are remembered and a
/// cap is placed on the number of IFDs followed at all.
/// </summary>
public sealed class RawReader : IRawReader
{
    private const int MaxIfds = 64;
    private const long MaxPreviewBytes = 64L * 1024 * 1024;
    private const int MaxScanBytes = 96 * 1024 * 1024;

    private const ushort TagMake         = 0x010F;
    private const ushort TagModel        = 0x0110;
    private const ushort TagSubIfds      = 0x014A;
    private const ushort TagExifIfd      = 0x8769;
    private const ushort TagJpegOffset   = 0x0201;
    private const ushort TagJpegLength   = 0x0202;
    private const ushort TagJpgFromRaw   = 0x002E;

    public RawModel Read(string path)
    {
        var model = new RawModel();
        var data  = ReadCapped(path);
        if (data.Length < 16) return model;

        var ext = Path.GetExtension(path);
        if (ext.Equals(".raf", StringComparison.OrdinalIgnoreCase) && TryReadRaf(data, model)) return model;

        if (TryReadTiff(data, model) && model.Preview is not null) return model;

        model.Preview ??= LargestEmbeddedJpeg(data);
        return model;
    }

    private static byte[] ReadCapped(string path)
    {
        using var fs = File.OpenRead(path);
        var count = (int)Math.Min(fs.Length, MaxScanBytes);
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = fs.Read(buffer, read, count - read);
            if (n == 0) break;
            read += n;
        }
        return read == count ? buffer : buffer[..read];
    }

    private static bool TryReadRaf(byte[] b, RawModel model)
    {
        if (b.Length < 96 || Encoding.ASCII.GetString(b, 0, 8) != "FUJIFILM") return false;

        var offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(84, 4));
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(88, 4));
        model.Preview = Slice(b, offset, length);
        return model.Preview is not null;
    }

    private bool TryReadTiff(byte[] b, RawModel model)
    {
        bool little;
        if (b[0] == 'I' && b[1] == 'I') little = true;
        else if (b[0] == 'M' && b[1] == 'M') little = false;
        else return false;

        var magic = ReadU16(b, 2, little);
        if (magic is not (42 or 0x4F52 or 0x5352 or 0x55)) return false;   // TIFF, ORF, RW2

        int bestLength = 0, bestOffset = 0;
        var visited = new HashSet<uint>();
        var queue   = new Queue<uint>();
        queue.Enqueue(ReadU32(b, 4, little));

        var ifds = 0;
        while (queue.Count > 0 && ifds < MaxIfds)
        {
            var at = queue.Dequeue();
            if (at == 0 || at + 2 > b.Length) continue;
            if (!visited.Add(at)) continue;
            ifds++;

            var entries = ReadU16(b, (int)at, little);
            var tableStart = (int)at + 2;
            if (tableStart + entries * 12 + 4 > b.Length) continue;

            int jpegOffset = 0, jpegLength = 0;
            for (var i = 0; i < entries; i++)
            {
                var p = tableStart + i * 12;
                var tag   = ReadU16(b, p, little);
                var type  = ReadU16(b, p + 2, little);
                var count = ReadU32(b, p + 4, little);
                var valuePos = p + 8;

                switch (tag)
                {
                    case TagMake:  model.Make  ??= ReadAscii(b, ValueLocation(b, valuePos, type, count, little), count); break;
                    case TagModel: model.Model ??= ReadAscii(b, ValueLocation(b, valuePos, type, count, little), count); break;

                    case TagJpegOffset: jpegOffset = (int)ReadU32(b, valuePos, little); break;
                    case TagJpegLength: jpegLength = (int)ReadU32(b, valuePos, little); break;

                    case TagJpgFromRaw:
                    {
                        var offset = (int)ReadU32(b, valuePos, little);
                        var length = (int)count;
                        Consider(Slice(b, offset, length), offset, length, ref bestOffset, ref bestLength);
                        break;
                    }

                    case TagSubIfds:
                        foreach (var child in ReadOffsets(b, valuePos, type, count, little)) queue.Enqueue(child);
                        break;

                    case TagExifIfd:
                        queue.Enqueue(ReadU32(b, valuePos, little));
                        break;
                }
            }

            if (jpegOffset > 0 && jpegLength > 0)
                Consider(Slice(b, jpegOffset, jpegLength), jpegOffset, jpegLength, ref bestOffset, ref bestLength);

            queue.Enqueue(ReadU32(b, tableStart + entries * 12, little));
        }

        if (bestLength > 0) model.Preview = Slice(b, bestOffset, bestLength);
        return model.Make is not null || model.Model is not null || model.Preview is not null;
    }

    private static void Consider(byte[]? candidate, int offset, int length, ref int bestOffset, ref int bestLength)
    {
        // A candidate that is no JPEG inside the buffer never displaces a valid one.
        if (candidate is null || length <= bestLength || offset <= 0) return;
        bestOffset = offset;
        bestLength = length;
    }

    private static IEnumerable<uint> ReadOffsets(byte[] b, int valuePos, int type, uint count, bool little)
    {
        var location = count == 1 ? (uint)valuePos : ReadU32(b, valuePos, little);
        for (var i = 0; i < count; i++)
        {
            var at = (int)location + i * 4;
            if (at + 4 > b.Length) yield break;
            yield return ReadU32(b, at, little);
        }
    }

    private static int ValueLocation(byte[] b, int valuePos, int type, uint count, bool little)
    {
        var size = TypeSize(type) * (int)count;
        return size > 4 ? (int)ReadU32(b, valuePos, little) : valuePos;
    }

    private static int TypeSize(int type) => type switch
    {
        1 or 2 or 6 or 7 => 1,
        3 or 8 => 2,
        4 or 9 or 11 => 4,
        5 or 10 or 12 => 8,
        _ => 1
    };

    private static string? ReadAscii(byte[] b, int offset, uint count)
    {
        if (offset < 0 || count == 0 || offset + count > b.Length) return null;
        var length = (int)count;
        var s = Encoding.ASCII.GetString(b, offset, length).TrimEnd('\0', ' ');
        return s.Length > 0 ? s : null;
    }

    private static byte[]? Slice(byte[] b, int offset, int length)
    {
        if (offset <= 0 || length <= 0 || length > MaxPreviewBytes) return null;
        if ((long)offset + length > b.Length) return null;
        if (b[offset] != 0xFF || b[offset + 1] != 0xD8) return null;   // must be a JPEG
        return b[offset..(offset + length)];
    }

    /// <summary>
    /// The fallback for formats with no IFD structure to walk.
    /// </summary>
    private static byte[]? LargestEmbeddedJpeg(byte[] b)
    {
        int bestOffset = -1, bestLength = 0;
        for (var i = 0; i + 1 < b.Length; i++)
        {
            // A JPEG start is always followed by another marker, which random data rarely gives.
            if (b[i] != 0xFF || b[i + 1] != 0xD8 || i + 2 >= b.Length || b[i + 2] != 0xFF) continue;
            // A thumbnail embedded in the image opens and closes inside it, so markers are counted.
            for (int j = i + 2, depth = 1; j + 1 < b.Length; j++)
            {
                if (b[j] == 0xFF && b[j + 1] == 0xD8 && j + 2 < b.Length && b[j + 2] == 0xFF) depth++;
                if (b[j] != 0xFF || b[j + 1] != 0xD9 || --depth > 0) continue;
                var length = j + 2 - i;
                if (length > bestLength) { bestLength = length; bestOffset = i; }
                i = j;
                break;
            }
        }
        return bestOffset < 0 || bestLength <= 1024 ? null : b[bestOffset..(bestOffset + bestLength)];
    }

    private static ushort ReadU16(byte[] b, int p, bool little) =>
        little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(p, 2))
               : System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(p, 2));

    private static uint ReadU32(byte[] b, int p, bool little)
    {
        if (p + 4 > b.Length) return 0;
        return little ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p, 4))
                      : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p, 4));
    }
}
