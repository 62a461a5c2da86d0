/*
 * Reads a PSD's fixed header, skips the colour mode data, loads the whole image resources block to
 * search it for a JPEG thumbnail, and then reads the start of the layer section for a layer count.
 * Each section begins with a length prefix read at the current stream position, so the steps must
 * run in file order. A bad signature or truncated data throws. A missing thumbnail gives null, and
 * a failed layer count gives 0.
 */
using System.Buffers.Binary;

namespace LandeNia.Preview.Psd;

/// <summary>Reads a PSD's header, thumbnail and layer count.</summary>
public interface IPsdReader
{
    PsdInfo Read(string path);
}

/// <summary>
/// Reads the PSD header, the embedded thumbnail, and the layer count.
///
/// The PSD header stores the canvas height before the width.
///
/// The thumbnail lives in the Image Resources section as resource 1036 (1033 in
/// older files): a JPEG preceded by a 28-byte header block.
/// </summary>
public sealed class PsdReader : IPsdReader
{
    private const int ThumbnailResource    = 1036;
    private const int ThumbnailResourcePs4 = 1033;

    public PsdInfo Read(string path)
    {
        using var fs = File.OpenRead(path);
        // Header layout: signature at 0, version at 4, six reserved bytes, then channels at 12,
        // height at 14, width at 18 and depth at 22, with colour mode at 24 left unread.
        Span<byte> header = stackalloc byte[26];
        ReadExact(fs, header);

        if (header[0] != '8' || header[1] != 'B' || header[2] != 'P' || header[3] != 'S')
            throw new InvalidDataException("Not a PSD file");

        var channels = BinaryPrimitives.ReadUInt16BigEndian(header[12..]);
        var height   = (int)BinaryPrimitives.ReadUInt32BigEndian(header[14..]);
        var width    = (int)BinaryPrimitives.ReadUInt32BigEndian(header[18..]);
        var depth    = BinaryPrimitives.ReadUInt16BigEndian(header[22..]);

        var colorModeLen = ReadU32(fs);
        fs.Seek(colorModeLen, SeekOrigin.Current);

        var resourceLen = ReadU32(fs);
        // A length larger than the rest of the file throws here instead of allocating that many
        // bytes.
        if (resourceLen > fs.Length - fs.Position) throw new EndOfStreamException();
        var resources = new byte[(int)resourceLen];
        ReadExact(fs, resources);
        var thumb = ExtractThumbnail(resources);

        // The resource block was read in full, so the stream now sits on the layer and mask
        // section's length field.
        var layerCount = ReadLayerCount(fs);

        return new PsdInfo(width, height, channels, depth, layerCount, thumb);
    }

    /// <summary>
    /// Walks blocks laid out as '8BIM', a 2-byte id, a Pascal name padded to even length, a 4-byte
    /// size and a payload padded to even length. It stops at the first block without the signature.
    /// </summary>
    private static byte[]? ExtractThumbnail(byte[] res)
    {
        var pos = 0;
        while (pos + 12 <= res.Length)
        {
            if (res[pos] != '8' || res[pos + 1] != 'B' || res[pos + 2] != 'I' || res[pos + 3] != 'M') break;
            pos += 4;
            var id = BinaryPrimitives.ReadUInt16BigEndian(res.AsSpan(pos));
            pos += 2;

            var nameLen = res[pos];
            var nameSlot = 1 + nameLen;
            // Example: an empty name takes a 1-byte slot, padded to 2; a 5-character name takes 6,
            // already even.
            if (nameSlot % 2 != 0) nameSlot++;
            pos += nameSlot;

            if (pos + 4 > res.Length) break;
            var size = (int)BinaryPrimitives.ReadUInt32BigEndian(res.AsSpan(pos));
            pos += 4;

            var payload = pos;
            // The payload's first uint32 is the thumbnail format, where 1 means JPEG. Its 28-byte
            // header is dropped, so a size of 5028 yields a 5000-byte JPEG.
            if ((id == ThumbnailResource || id == ThumbnailResourcePs4)
                && size > 28 && payload + size <= res.Length
                && BinaryPrimitives.ReadUInt32BigEndian(res.AsSpan(payload)) == 1)   // JPEG, not raw
            {
                var jpeg = new byte[size - 28];
                Array.Copy(res, payload + 28, jpeg, 0, jpeg.Length);
                return jpeg;
            }

            pos = payload + size;
            // Odd payload sizes carry one pad byte.
            if (size % 2 != 0) pos++;
        }
        return null;
    }

    /// <summary>
    /// Reads the layer and mask section length, then the layer info length, then a signed 16-bit
    /// count. Lengths below 2 mean there is no count to read, and any failure, including end of
    /// stream, returns 0.
    /// </summary>
    private static int ReadLayerCount(Stream fs)
    {
        try
        {
            var miscLen = ReadU32(fs);
            if (miscLen < 2) return 0;
            var layerInfoLen = ReadU32(fs);
            if (layerInfoLen < 2) return 0;

            Span<byte> b = stackalloc byte[2];
            ReadExact(fs, b);
            // A negative count means the first alpha channel holds the merged result's transparency.
            return Math.Abs(BinaryPrimitives.ReadInt16BigEndian(b));
        }
        catch
        {
            return 0;
        }
    }

    private static uint ReadU32(Stream s)
    {
        Span<byte> b = stackalloc byte[4];
        ReadExact(s, b);
        return BinaryPrimitives.ReadUInt32BigEndian(b);
    }

    private static void ReadExact(Stream s, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading. A
            // return of 0 means end of stream.
            var n = s.Read(buffer[read..]);
            if (n == 0) throw new EndOfStreamException();
            read += n;
        }
    }
}
