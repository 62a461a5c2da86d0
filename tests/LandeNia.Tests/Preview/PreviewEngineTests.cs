/*
 * Thumbnails and metadata through the preview engine and metadata providers as the app
 * registers them, each on a tiny file the test makes.
 */
using System.IO.Compression;
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using SkiaSharp;
using Xunit;

namespace LandeNia.Tests.Preview;

public class PreviewEngineTests
{
    private const string Step = "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('A bracket'),'2;1');\n" +
        "FILE_NAME('part.step','2024-01-01',('Ann'),('Shop'),'','CadTool 1','');\n" +
        "FILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n#1=CARTESIAN_POINT('',(0.,0.,0.));\n" +
        "#2=CARTESIAN_POINT('',(1.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;\n";

    /// <summary>
    /// Builds one LINE entity: group 8 is the layer, 10/20/30 the start point and 11/21/31 the end
    /// point, with z always zero.
    /// </summary>
    private static string Line(double x1, double y1, double x2, double y2) =>
        $"0\nLINE\n8\n0\n10\n{x1}\n20\n{y1}\n30\n0\n11\n{x2}\n21\n{y2}\n31\n0\n";

    private static string Dxf(params string[] entities) =>
        "0\nSECTION\n2\nENTITIES\n" + string.Concat(entities) + "0\nENDSEC\n0\nEOF\n";

    /// <summary>
    /// The .dxf sample is two lines, 10 along x and then 5 up, giving the 10 × 5 extents and the
    /// two LINE entities the metadata test expects.
    /// </summary>
    private static byte[] Make(string name) => Path.GetExtension(name) switch
    {
        ".dxf" => System.Text.Encoding.ASCII.GetBytes(Dxf(Line(0, 0, 10, 0), Line(10, 0, 10, 5))),
        ".svg" => "<svg xmlns='http://www.w3.org/2000/svg' width='20' height='10'><rect width='20' height='10' fill='red'/></svg>"u8.ToArray(),
        ".png" => PreviewHost.Png(40, 20, SKColors.Red),
        ".pdf" => Pdf(),
        ".ttf" => Font(),
        _ => throw new ArgumentException(name),
    };

    [Theory]
    [InlineData("plate.dxf")]
    [InlineData("drawing.svg")]
    [InlineData("page.pdf")]
    [InlineData("photo.png")]
    [InlineData("face.ttf")]
    public async Task Thumbnail_is_a_png_of_the_requested_size(string name)
    {
        using var host = new PreviewHost();
        var result = await host.ThumbAsync(PreviewHost.AssetFor(host.Write(name, Make(name))), 96);

        Assert.True(result.Success, $"{result.ErrorCode} {result.ErrorMessage}");
        using var bitmap = SKBitmap.Decode(result.CachePath);
        Assert.Equal((96, 96), (bitmap.Width, bitmap.Height));
    }

    [Fact]
    public async Task Gcode_arc_given_by_radius_is_drawn_as_an_arc()
    {
        using var host = new PreviewHost();
        var result = await host.ThumbAsync(PreviewHost.AssetFor(host.Write("job.gcode", "G21\nG0 X0 Y0\nG2 X10 Y0 R5\n")));

        Assert.True(result.Success);
        var (w, h) = PreviewHost.InkBox(result.CachePath!);
        Assert.InRange(w / (double)h, 1.7, 2.3);   // a half circle over a 10 mm chord is 5 mm tall

        // G91.1 sets only the arc-centre mode, and a Z-only first move sets no start point: a 10 × 20 path.
        var header = await host.ThumbAsync(PreviewHost.AssetFor(host.Write("header.gcode",
            "G90 G91.1 G21\nG0 Z5\nG0 X100 Y100\nG1 X110 Y100\nG1 X110 Y120\n")));
        var (hw, hh) = PreviewHost.InkBox(header.CachePath!);
        // If the origin had been counted, the box would be 110 × 120, a ratio near 0.92, well
        // outside this range.
        Assert.InRange(hw / (double)hh, 0.4, 0.65);
    }

    [Fact]
    public async Task Stl_draws_the_near_face_over_the_far_one()
    {
        using var host = new PreviewHost();
        static string Facet(string a, string b, string c) =>
            $"facet normal 0 0 0\nouter loop\nvertex {a}\nvertex {b}\nvertex {c}\nendloop\nendfacet\n";
        // A level face in front of a large upright one that hides it when drawn on top.
        var stl = "solid t\n" + Facet("0 0 1", "2 0 1", "0 2 1") + Facet("5 0 -10", "5 10 -10", "5 5 5") + "endsolid t\n";
        var result = await host.ThumbAsync(PreviewHost.AssetFor(host.Write("part.stl", stl)), 256);

        Assert.True(result.Success);
        using var bitmap = SKBitmap.Decode(result.CachePath);
        Assert.Equal(256, bitmap.Width);
        // The level face is lit brighter (about 220) than the upright one (about 160).
        Assert.True(bitmap.Pixels.Count(p => p.Alpha == 255 && p.Red > 200) > 100);
    }

    [Fact]
    public async Task Dst_square_with_a_jump_comes_out_square()
    {
        using var host = new PreviewHost();
        byte[] records =
        [
            0x05, 0x05, 0x03, 0xA0, 0xA0, 0x03,         // +40 x, +40 y
            0x00, 0x00, 0x83,                           // a jump in place
            0x0A, 0x0A, 0x03, 0x50, 0x50, 0x03,         // -40 x, -40 y
            0x00, 0x00, 0xF3,                           // end
        ];
        // The 512 spaces fill the header block that comes before the three-byte stitch records.
        var dst = Enumerable.Repeat((byte)' ', 512).Concat(records).ToArray();
        var result = await host.ThumbAsync(PreviewHost.AssetFor(host.Write("square.dst", dst)));

        Assert.True(result.Success, result.ErrorCode);
        var (w, h) = PreviewHost.InkBox(result.CachePath!);
        // The jump adds no ink, and the ±40 moves give a 40 × 40 extent, so width and height may
        // differ by at most 3 pixels.
        Assert.InRange(w - h, -3, 3);
    }

    [Fact]
    public async Task Zip_uses_its_cover_image_and_lists_its_contents()
    {
        using var host = new PreviewHost();
        var path = Path.Combine(host.Files, "kit.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var s = zip.CreateEntry("cover.png").Open()) s.Write(PreviewHost.Png(30, 30, SKColors.Red));
            using (var s = zip.CreateEntry("parts/a.svg").Open()) s.Write(Make("a.svg"));
        }

        var result = await host.ThumbAsync(PreviewHost.AssetFor(path));
        Assert.True(result.Success);
        // A red centre shows that the thumbnail came from cover.png rather than from the SVG.
        Assert.Equal(SKColors.Red, PreviewHost.Centre(result.CachePath!));

        var meta = await host.MetaAsync(path);
        // Both entries are counted. Contains lists only top-level names, so parts/a.svg appears as
        // its folder, parts.
        Assert.Equal(2, meta.EntityCount);
        Assert.Contains(new KeyValuePair<string, string>("Cover", "Embedded"), meta.Extra!);
        Assert.Contains(new KeyValuePair<string, string>("Contains", "cover.png, parts"), meta.Extra!);

        // With no cover the names are listed, and those that do not fit are counted in blue below them.
        var many = Path.Combine(host.Files, "many.zip");
        using (var zip = ZipFile.Open(many, ZipArchiveMode.Create))
            for (var i = 0; i < 30; i++) zip.CreateEntry($"part{i}.svg");
        using var listing = SKBitmap.Decode((await host.ThumbAsync(PreviewHost.AssetFor(many))).CachePath);
        // The index starts at half the pixel count, so only the lower half of the image is
        // searched for the blue count.
        Assert.Contains(Enumerable.Range(0, listing.Width * listing.Height / 2), n =>
            listing.Pixels[listing.Width * listing.Height / 2 + n] is { Blue: > 200, Red: < 120 });
    }

    [Fact]
    public async Task Step_uses_a_companion_image_and_reads_its_header()
    {
        using var host = new PreviewHost();
        var step = host.Write("part.step", Step);
        // The companion shares the STEP file's base name. A blue centre in the thumbnail shows
        // that it was used.
        host.Write("part.png", PreviewHost.Png(20, 20, SKColors.Blue));

        var result = await host.ThumbAsync(PreviewHost.AssetFor(step));
        Assert.True(result.Success);
        Assert.Equal(SKColors.Blue, PreviewHost.Centre(result.CachePath!));

        var meta = await host.MetaAsync(step);
        // The two entities are the #1 and #2 records in the DATA section.
        Assert.Equal(2, meta.EntityCount);
        Assert.Contains(new KeyValuePair<string, string>("Schema", "AUTOMOTIVE_DESIGN"), meta.Extra!);
        Assert.Contains(new KeyValuePair<string, string>("Author", "Ann"), meta.Extra!);
        // Author is read from the third FILE_NAME field and Created with from the sixth.
        Assert.Contains(new KeyValuePair<string, string>("Created with", "CadTool 1"), meta.Extra!);
    }

    [Fact]
    public async Task Dxf_metadata_gives_extents_counts_and_the_cleaning_flag()
    {
        using var host = new PreviewHost();
        var clean = await host.MetaAsync(host.Write("clean.dxf", Make("clean.dxf")));
        // The first line appears twice. That duplicate must set the cleaning flag, while the count
        // still includes both copies.
        var doubled = await host.MetaAsync(host.Write("doubled.dxf", Dxf(Line(0, 0, 10, 0), Line(0, 0, 10, 0), Line(10, 0, 10, 5))));

        Assert.Equal((10.0, 5.0, 2, false), (clean.WidthUnits, clean.HeightUnits, clean.EntityCount, clean.DxfNeedsCleaning));
        Assert.Contains(new KeyValuePair<string, string>("LINE", "2"), clean.Extra!);
        Assert.Equal((3, true), (doubled.EntityCount, doubled.DxfNeedsCleaning));

        // A clockwise arc edge (group 73 = 0) from 0 to 180 degrees bounds the hatch below its chord.
        var hatch = "0\nHATCH\n8\n0\n91\n1\n92\n0\n93\n2\n72\n1\n10\n-10\n20\n0\n11\n10\n21\n0\n" +
            "72\n2\n10\n0\n20\n0\n40\n10\n50\n0\n51\n180\n73\n0\n97\n0\n";
        // The line edge runs from (−10, 0) to (10, 0), and the radius-10 arc about the origin dips
        // to y = −10. With the extra line reaching y = 5, the extents are 20 × 15; an arc above
        // the chord would make them 20 × 10.
        var hatched = await host.MetaAsync(host.Write("hatched.dxf", Dxf(hatch, Line(0, 0, 0, 5))));
        Assert.Equal((20.0, 15.0), (Math.Round(hatched.WidthUnits!.Value, 6), Math.Round(hatched.HeightUnits!.Value, 6)));
    }

    [Fact]
    public async Task Unknown_extension_is_unsupported()
    {
        using var host = new PreviewHost();
        var result = await host.ThumbAsync(PreviewHost.AssetFor(host.Write("notes.xyz", "text")));
        // An extension that no provider handles comes back as a failure with the code
        // "unsupported", not as an exception.
        Assert.Equal((false, "unsupported"), (result.Success, result.ErrorCode));
    }

    [Fact]
    public async Task Second_call_is_served_from_the_cache_until_invalidated()
    {
        using var host = new PreviewHost();
        var path = host.Write("photo.png", Make("photo.png"));
        var asset = PreviewHost.AssetFor(path);
        var first = await host.ThumbAsync(asset);
        // A successful render sets the asset object's PreviewStatus to Ready.
        Assert.Equal(ProcessingStatus.Ready, asset.PreviewStatus);

        File.Delete(path);   // a re-render would now fail
        var second = await host.ThumbAsync(asset);
        Assert.True(second.Success);
        // Both calls give the same path, showing that the second was read from the cache even
        // though the source file is gone.
        Assert.Equal(first.CachePath, second.CachePath);

        // Invalidating at 128 removes the cached file. The next call must then render from the
        // deleted source, so it fails.
        host.Get<IPreviewEngine>().Invalidate(asset, 128);
        Assert.False(File.Exists(first.CachePath));
        Assert.False((await host.ThumbAsync(asset)).Success);
    }

    /// <summary>
    /// Builds a one-page 200 × 100 PDF with a red rectangle, which FormatTests also uses as its .ai
    /// sample.
    /// </summary>
    internal static byte[] Pdf()
    {
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream))
        {
            using var paint = new SKPaint { Color = SKColors.Red };
            document.BeginPage(200, 100).DrawRect(10, 10, 180, 80, paint);
            document.EndPage();
        }
        // The using block above has already closed the document, which finishes the PDF before its
        // bytes are taken.
        return stream.ToArray();
    }

    private static byte[] Font()
    {
        // Copies the default typeface's font data into a byte array, giving a real font file for
        // the .ttf sample.
        using var stream = SKTypeface.Default.OpenStream(out _);
        var bytes = new byte[stream.Length];
        stream.Read(bytes, bytes.Length);
        return bytes;
    }
}
