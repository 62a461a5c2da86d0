/*
 * The other thumbnail and metadata formats through the preview engine as the app registers it,
 * each on a tiny file (and companion where the format relies on one) the test makes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using LandeNia.Preview.Raw;
using SkiaSharp;
using Xunit;

namespace LandeNia.Tests.Preview;

public class FormatTests
{
    /// <summary>
    /// This 8×8 red PNG is reused as the embedded image in the .cdr, .lbrn2 and .xcs samples; the
    /// last two carry it as a base64 data URL.
    /// </summary>
    private static readonly byte[] RedPng = PreviewHost.Png(8, 8, SKColors.Red);
    private static readonly string DataUrl = "data:image/png;base64," + Convert.ToBase64String(RedPng);

    /// <summary>
    /// Renders an 8×8 red bitmap at quality 90, used for the JPEG and WebP samples, the RAW preview
    /// and the companion images.
    /// </summary>
    private static byte[] Encoded(SKEncodedImageFormat format)
    {
        using var bitmap = new SKBitmap(8, 8);
        bitmap.Erase(SKColors.Red);
        return bitmap.Encode(format, 90).ToArray();
    }

    /// <summary>
    /// Concatenates the four BitConverter bytes of each int, in host byte order, which is
    /// little-endian on the usual platforms.
    /// </summary>
    private static byte[] Le(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// Writes one int as four big-endian bytes, the order used by the box sizes and PSD fields
    /// below.
    /// </summary>
    private static byte[] Be(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); return b; }

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// leaveOpen is true so the stream can still be read after the archive is disposed, which is
    /// when the archive writes its central directory.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Bytes)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(bytes);
        return stream.ToArray();
    }

    /// <summary>A 2×2 24-bit BMP, all red.</summary>
    private static byte[] Bmp()
    {
        // The parts add up to 2 + 24 + 4 + 40 = 70 bytes, the file size given first. Pixel rows
        // start at 54, and each row holds two 3-byte pixels padded to 8 bytes.
        var b = Cat("BM"u8.ToArray(), Le(70, 0, 54, 40, 2, 2), [1, 0, 24, 0], new byte[40]);
        // Each pixel is stored blue, green, red. So 56 and 59 are the red bytes of the first row,
        // and 64 and 67 those of the second.
        b[56] = b[59] = b[64] = b[67] = 0xFF;
        return b;
    }

    /// <summary>A 2×2 uncompressed 8-bit greyscale TIFF, all black.</summary>
    private static byte[] Tiff()
    {
        (int Tag, int Type, int Value)[] entries =
            [(256, 3, 2), (257, 3, 2), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, 122), (277, 3, 1), (278, 3, 2), (279, 4, 4)];
        // Nine 12-byte entries end the directory at 8 + 2 + 108 = 118. The eight trailing zero
        // bytes give a zero next-directory link and then four zero pixels at 122, the offset the
        // 273 entry names.
        return Cat("II"u8.ToArray(), [42, 0], Le(8), [9, 0],
            entries.SelectMany(e => Cat(BitConverter.GetBytes((ushort)e.Tag), BitConverter.GetBytes((ushort)e.Type), Le(1, e.Value))).ToArray(),
            new byte[8]);
    }

    /// <summary>A big-endian ISO box.</summary>
    private static byte[] Box(string type, params byte[][] parts)
    {
        // The size field counts its own four bytes and the four-character type, hence the added 8.
        var body = Cat(parts);
        return Cat(Be(body.Length + 8), Encoding.ASCII.GetBytes(type), body);
    }

    /// <summary>A HEIF whose properties hold a 512-pixel tile's ispe before the whole image's.</summary>
    private static byte[] Heic() =>
        Cat(Box("ftyp", "heic"u8.ToArray(), new byte[4], "mif1heic"u8.ToArray()), Box("meta", new byte[4], Box("iprp",
            Box("ipco", Box("ispe", new byte[4], Be(512), Be(512)), Box("ispe", new byte[4], Be(4032), Be(3024))))));

    /// <summary>A Panasonic RW2: IFD0 with Make, Model and the embedded JPEG (tag 0x2E).</summary>
    private static byte[] Rw2()
    {
        var jpeg = Encoded(SKEncodedImageFormat.Jpeg);
        static byte[] Entry(int tag, int type, int count, int offset) =>
            Cat(BitConverter.GetBytes((ushort)tag), BitConverter.GetBytes((ushort)type), Le(count, offset));
        // Three 12-byte entries end at 8 + 2 + 36 = 46, and the zero next-directory link ends at
        // 50. So the 10-byte make string sits at 50, the 8-byte model string at 60 and the JPEG at
        // 68, the offsets the entries give.
        return Cat("IIU\0"u8.ToArray(), Le(8), [3, 0], Entry(0x10F, 2, 10, 50), Entry(0x110, 2, 8, 60),
            Entry(0x2E, 7, jpeg.Length, 68), new byte[4], "Panasonic\0DMC-GH4\0"u8.ToArray(), jpeg);
    }

    /// <summary>A 2×2 RGB PSD with no thumbnail resource: only its raw composite, red.</summary>
    private static byte[] Psd() =>
        Cat("8BPS"u8.ToArray(), [0, 1, 0, 0, 0, 0, 0, 0, 0, 3], Be(2), Be(2), [0, 8, 0, 3], new byte[14],
            [255, 255, 255, 255], new byte[8]);

    /// <summary>
    /// A four-vertex tetrahedron with one-based face indices. The 3MF model below holds the same
    /// mesh with zero-based indices.
    /// </summary>
    private const string Tetra = "v 0 0 0\nv 10 0 0\nv 0 10 0\nv 0 0 10\nf 1 3 2\nf 1 2 4\nf 1 4 3\nf 2 3 4\n";

    private static string ThreeMfModel() =>
        "<model unit=\"millimeter\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\"><resources>" +
        "<object id=\"1\" type=\"model\"><mesh><vertices><vertex x=\"0\" y=\"0\" z=\"0\"/><vertex x=\"10\" y=\"0\" z=\"0\"/>" +
        "<vertex x=\"0\" y=\"10\" z=\"0\"/><vertex x=\"0\" y=\"0\" z=\"10\"/></vertices><triangles><triangle v1=\"0\" v2=\"2\" v3=\"1\"/>" +
        "<triangle v1=\"0\" v2=\"1\" v3=\"3\"/><triangle v1=\"0\" v2=\"3\" v3=\"2\"/><triangle v1=\"1\" v2=\"2\" v3=\"3\"/></triangles>" +
        "</mesh></object></resources><build><item objectid=\"1\"/></build></model>";

    /// <summary>A square of 20-unit stitches, each a (dx, dy) pair of signed bytes (PEC packs them in 7 bits).</summary>
    private static readonly byte[] Square = [20, 0, 0, 20, 0xEC, 0, 0, 0xEC];

    /// <summary>Writes the file (and any companion) and returns the path to preview.</summary>
    private static string Make(PreviewHost host, string name)
    {
        // The .eps header is 4 + 24 + 2 = 30 bytes, so the TIFF appended after it starts at 30;
        // two of its fields are 30, and the last gives the TIFF length. In the .pes stitches, 0x6C
        // read as a 7-bit signed value is 108 − 128 = −20, which closes the square. In the .jef
        // sample the first int, 116, is the 28 bytes of ints plus the 88 zero bytes, which is
        // exactly where Square begins.
        byte[] bytes = Path.GetExtension(name) switch
        {
            ".jpg" => Encoded(SKEncodedImageFormat.Jpeg),
            ".webp" => Encoded(SKEncodedImageFormat.Webp),
            ".bmp" => Bmp(),
            ".tif" => Tiff(),
            ".ai" => PreviewEngineTests.Pdf(),
            ".eps" => Cat([0xC5, 0xD0, 0xD3, 0xC6], Le(30, 0, 0, 0, 30, Tiff().Length), [0xFF, 0xFF], Tiff()),
            ".cdr" => Zip(("content/riffData.cdr", new byte[16]), ("previews/thumbnail.png", RedPng)),
            ".ezd" => new byte[64],
            ".lbrn2" => Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?><LightBurnProject AppVersion=\"1.4\" FormatVersion=\"1\">" +
                $"<Thumbnail Source=\"{DataUrl}\"/><CutSetting type=\"Cut\"/></LightBurnProject>"),
            ".xcs" when name.StartsWith("pack") => Zip(("manifest.json", Encoding.UTF8.GetBytes($"{{\"cover\":\"{DataUrl}\"}}"))),
            ".xcs" => Encoding.UTF8.GetBytes($"{{\"canvas\":[],\"cover\":\"{DataUrl}\"}}"),
            ".obj" => Encoding.ASCII.GetBytes(Tetra),
            ".3mf" => Zip(("3D/3dmodel.model", Encoding.UTF8.GetBytes(ThreeMfModel()))),
            ".psd" => Psd(),
            ".heic" => Heic(),
            ".rw2" => Rw2(),
            ".pes" => Cat("#PES0001"u8.ToArray(), Le(12), new byte[532], [20, 0, 0, 20, 0x6C, 0, 0, 0x6C, 0xFF, 0]),
            ".jef" => Cat(Le(116, 0, 0, 0, 0, 0, 1), new byte[88], Square, [0x80, 0x10]),
            ".exp" => Square,
            _ => throw new ArgumentException(name),
        };
        var path = host.Write(name, bytes);
        // The .ezd sample is 64 zero bytes and the .heic sample holds only boxes, so each gets a
        // JPEG of the same base name beside it as its companion.
        if (name is "job.ezd" or "photo.heic")
            host.Write(Path.ChangeExtension(name, ".jpg"), Encoded(SKEncodedImageFormat.Jpeg));
        return path;
    }

    [Theory]
    [InlineData("photo.jpg")] [InlineData("photo.webp")] [InlineData("photo.bmp")] [InlineData("scan.tif")]
    [InlineData("logo.ai")] [InlineData("logo.eps")] [InlineData("logo.cdr")] [InlineData("job.ezd")]
    [InlineData("cut.lbrn2")] [InlineData("cut.xcs")] [InlineData("pack.xcs")] [InlineData("part.obj")]
    [InlineData("part.3mf")] [InlineData("art.psd")] [InlineData("photo.heic")] [InlineData("shot.rw2")]
    [InlineData("rose.pes")] [InlineData("rose.jef")] [InlineData("rose.exp")]
    public async Task Thumbnail_is_a_png_of_the_requested_size_with_content(string name)
    {
        using var host = new PreviewHost();
        var result = await host.ThumbAsync(PreviewHost.AssetFor(Make(host, name)), 96);

        // On failure the assertion message shows the engine's error code and message.
        Assert.True(result.Success, $"{result.ErrorCode} {result.ErrorMessage}");
        using var bitmap = SKBitmap.Decode(result.CachePath);
        Assert.Equal((96, 96), (bitmap.Width, bitmap.Height));
        var background = bitmap.GetPixel(0, 0);
        // More than 50 pixels must differ from the top-left one, so a blank canvas of the right
        // size still fails.
        Assert.True(bitmap.Pixels.Count(p => p != background) > 50);
    }

    [Fact]
    public async Task Xcs_heic_and_raw_metadata()
    {
        using var host = new PreviewHost();
        var json = await host.MetaAsync(Make(host, "cut.xcs"));
        var pack = await host.MetaAsync(Make(host, "pack.xcs"));
        var heic = await host.MetaAsync(Make(host, "photo.heic"));
        var raw = host.Get<IRawReader>().Read(Make(host, "shot.rw2"));

        // cut.xcs is plain JSON and pack.xcs is a zip, and the Container entry tells them apart.
        // Both report their cover as an embedded preview.
        Assert.Equal("[Container, Document (json)], [Preview, Embedded]", string.Join(", ", json.Extra!));
        Assert.Equal("[Container, Package (zip)], [Preview, Embedded]", string.Join(", ", pack.Extra!));
        // The 512-pixel tile ispe comes first, yet the expected size is the whole image's 4032 ×
        // 3024.
        Assert.Equal((4032, 3024, "[Brand, heic]"), (heic.WidthPx, heic.HeightPx, string.Join(", ", heic.Extra!)));
        Assert.Equal(("Panasonic", "DMC-GH4"), (raw.Make, raw.Model));

        // With no TIFF structure the largest JPEG is found by its markers, its own thumbnail inside it.
        using var noise = new SKBitmap(64, 64);
        // Multiplying the index scatters the colours, so the outer JPEG compresses poorly and
        // stays far larger than the 8×8 inner one.
        noise.Pixels = Enumerable.Range(0, 64 * 64).Select(n => new SKColor((uint)(n * 2654435761u) | 0xFF000000)).ToArray();
        var outer = noise.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        var inner = Encoded(SKEncodedImageFormat.Jpeg);
        // The inner JPEG is spliced in as an APP1 segment right after the outer file's two-byte
        // start marker. Its big-endian length counts the two length bytes themselves, hence the +
        // 2.
        var jpeg = Cat(outer[..2], [0xFF, 0xE1, (byte)((inner.Length + 2) >> 8), (byte)(inner.Length + 2)], inner, outer[2..]);
        var scanned = host.Get<IRawReader>().Read(host.Write("shot.cr3", Cat(new byte[16], jpeg)));
        // The 16 leading zero bytes give no TIFF header. The expected preview is the whole outer
        // JPEG with the inner one nested inside, not the smaller inner image.
        Assert.Equal(jpeg, scanned.Preview);
    }
}
