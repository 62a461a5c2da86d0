/*
 * DXFFix.Core's jobs on small DXF files written here: analyse, repair, explode blocks, keep other entities in place.
 */
using DXFFix.Core.Diagnostics;
using DXFFix.Core.Dxf;
using DXFFix.Core.Explode;
using DXFFix.Core.Repair;
using IxMilia.Dxf;
using IxMilia.Dxf.Entities;
using Xunit;
using static System.FormattableString;

namespace LandeNia.Tests.Dxf;

public sealed class DxfFixTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, since xUnit makes an instance per test. Dispose deletes
    /// the folder with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("landenia-dxf-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Invariant writes numbers with a dot whatever the culture. The line is on layer CUT, with
    /// groups 10/20 as its start and 11/21 as its end.
    /// </summary>
    private static string Line(double x1, double y1, double x2, double y2) =>
        Invariant($"0\nLINE\n8\nCUT\n10\n{x1}\n20\n{y1}\n11\n{x2}\n21\n{y2}\n");

    /// <summary>LWPOLYLINE from (x, y, bulge) vertices.</summary>
    private static string Lw(bool closed, params (double X, double Y, double B)[] v) =>
        Invariant($"0\nLWPOLYLINE\n8\nCUT\n90\n{v.Length}\n70\n{(closed ? 1 : 0)}\n")
        + string.Concat(v.Select(p => Invariant($"10\n{p.X}\n20\n{p.Y}\n42\n{p.B}\n")));

    /// <summary>
    /// A TEXT entity, not a path, used to check that entities other than cut lines survive.
    /// </summary>
    private const string Text = "0\nTEXT\n8\n0\n10\n1\n20\n2\n40\n3\n1\nKeep me\n";

    /// <summary>A 10×10 closed square of four lines.</summary>
    private static readonly string Square = Line(0, 0, 10, 0) + Line(10, 0, 10, 10) + Line(10, 10, 0, 10) + Line(0, 10, 0, 0);

    /// <summary>
    /// Names files by how many exist, d0.dxf first and then d1.dxf, so writes do not overwrite each
    /// other. The header sets $INSUNITS 4, millimetres.
    /// </summary>
    private string Write(string entities, string blocks = "")
    {
        var path = Path.Combine(_dir, $"d{Directory.GetFiles(_dir).Length}.dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1009\n9\n$INSUNITS\n70\n4\n0\nENDSEC\n"
            + $"0\nSECTION\n2\nBLOCKS\n{blocks}0\nENDSEC\n0\nSECTION\n2\nENTITIES\n{entities}0\nENDSEC\n0\nEOF\n");
        return path;
    }

    /// <summary>
    /// Maps each finding kind to its count. Kinds with no finding are absent.
    /// </summary>
    private static Dictionary<FindingKind, int> Counts(DxfDocument doc) =>
        new DxfAnalyzer().Analyze(doc).Findings.ToDictionary(f => f.Kind, f => f.Count ?? 0);

    /// <summary>A square with one line twice, an open two-line chain and a 0.0005 segment.</summary>
    private string Faulty() => Write(Square + Line(10, 0, 0, 0) + Line(20, 0, 30, 0) + Line(30, 0, 30, 10)
                                     + Text + Line(40, 0, 40.0005, 0));

    [Fact]
    public void Analyze_counts_open_contour_duplicate_and_tiny_segment()
    {
        // Line(10,0,0,0) repeats the square's first side backwards and is the duplicate. The
        // (20,0)-(30,0)-(30,10) chain is the open contour, and the 0.0005 line the micro path.
        var doc = DxfDocument.Load(Faulty());
        var counts = Counts(doc);

        Assert.Equal(new Dictionary<FindingKind, int>
        {
            [FindingKind.OpenContours] = 1, [FindingKind.DuplicatePaths] = 1, [FindingKind.MicroPaths] = 1,
        }, counts);
        Assert.Equal(3, new DxfAnalyzer().Analyze(doc).TotalIssues);
        // The header's $INSUNITS 4 reads back as Millimeters.
        Assert.Equal("Millimeters", doc.RawUnits);
    }

    [Fact]
    public void Repair_writes_a_file_that_loads_without_duplicate_and_tiny_segment()
    {
        var input = Faulty();
        var output = DxfRepairer.SuggestOutputPath(input);

        // Default options remove the duplicate and the tiny segment but leave the open chain,
        // which the analysis of the output still finds.
        var result = new DxfRepairer().Repair(DxfDocument.Load(input), new RepairOptions(), output);

        Assert.Equal((1, 1), (result.MicroRemoved, result.DuplicatesRemoved));
        var counts = Counts(DxfDocument.Load(output));
        Assert.False(counts.ContainsKey(FindingKind.DuplicatePaths));
        Assert.False(counts.ContainsKey(FindingKind.MicroPaths));
        Assert.Equal(1, counts[FindingKind.OpenContours]);
    }

    [Fact]
    public void Repair_bridges_a_closable_gap_when_asked()
    {
        // The second line starts 0.02 above the end of the first, which counts as a closable gap.
        var doc = DxfDocument.Load(Write(Line(0, 0, 10, 0) + Line(10, 0.02, 10, 10)));
        Assert.Equal(1, Counts(doc)[FindingKind.ClosableGaps]);

        // RepairToDocument returns the fixed document without writing a file. CloseNearContours
        // turns bridging on.
        var (result, fixedDoc) = new DxfRepairer().RepairToDocument(doc, new RepairOptions { CloseNearContours = true });

        Assert.Equal(1, result.GapsBridged);
        Assert.False(Counts(fixedDoc).ContainsKey(FindingKind.ClosableGaps));
    }

    [Fact]
    public void Explode_places_block_entities_where_the_insert_puts_them()
    {
        // Block PEG has base point (1,0) and one line from (1,0) to (2,0). The insert at (10,5)
        // scales by 2 (groups 41/42) and turns 90 degrees (group 50).
        var block = "0\nBLOCK\n2\nPEG\n10\n1\n20\n0\n30\n0\n" + Line(1, 0, 2, 0) + "0\nENDBLK\n";
        var insert = "0\nINSERT\n8\nCUT\n2\nPEG\n10\n10\n20\n5\n41\n2\n42\n2\n50\n90\n";
        var output = Path.Combine(_dir, "exploded.dxf");

        var result = DxfExploder.Explode(DxfDocument.Load(Write(insert + Text, block)), output);

        Assert.Equal((1, 1, 0), (result.InsertsExploded, result.EntitiesTransformed, result.Unresolved));
        var file = DxfFile.Load(output);
        var line = Assert.IsType<DxfLine>(file.Entities[0]);
        // Traced: less the base point the line is (0,0)-(1,0), scaled it is (0,0)-(2,0), turned it
        // is (0,0)-(0,2), and moved it is (10,5)-(10,7).
        Assert.Equal((10, 5, 10, 7), (Math.Round(line.P1.X, 9), Math.Round(line.P1.Y, 9), Math.Round(line.P2.X, 9), Math.Round(line.P2.Y, 9)));
        Assert.Equal("CUT", line.Layer);
        // TEXT stays after the exploded line.
        Assert.Equal("TEXT", file.Entities[1].EntityType.ToString());
    }

    /// <summary>A quarter arc (0 to 90 degrees, radius 1) and a half-circle bulge from (0,0) to (2,0) below it.</summary>
    private const string Curves = "0\nBLOCK\n2\nCURVES\n10\n0\n20\n0\n30\n0\n0\nARC\n8\nCUT\n10\n0\n20\n0\n40\n1\n50\n0\n51\n90\n"
        + "0\nLWPOLYLINE\n8\nCUT\n90\n2\n70\n0\n10\n0\n20\n0\n42\n1\n10\n2\n20\n0\n0\nENDBLK\n";

    /// <summary>Two rows 10 apart, turned 90 degrees, so the second row lies 10 to the left.</summary>
    private const string RotatedArray = "0\nINSERT\n8\nCUT\n2\nCURVES\n10\n100\n20\n0\n50\n90\n71\n2\n45\n10\n";

    [Fact]
    public void Explode_lays_a_rotated_array_along_its_axes_and_mirrors_arcs_and_bulges()
    {
        // An insert at (50,50) with X scale -1, a mirror from left to right.
        var mirrored = "0\nINSERT\n8\nCUT\n2\nCURVES\n10\n50\n20\n50\n41\n-1\n";
        var output = Path.Combine(_dir, "exploded.dxf");

        DxfExploder.Explode(DxfDocument.Load(Write(mirrored + RotatedArray, Curves)), output);

        var arcs = DxfFile.Load(output).Entities.OfType<DxfArc>().ToList();
        // Centres: the mirrored arc at (50,50), then the two array rows at (100,0) and (90,0).
        Assert.Equal([(50, 50), (100, 0), (90, 0)], arcs.Select(a => (Math.Round(a.Center.X, 9), Math.Round(a.Center.Y, 9))));
        // Mirrored left to right, the quarter from 0 to 90 degrees becomes the quarter from 90 to 180.
        Assert.Equal((90, 180), (Math.Round(arcs[0].StartAngle, 9), Math.Round(arcs[0].EndAngle, 9)));
        // The mirror flips the bulge's sign, from 1 to -1.
        Assert.Equal(-1, DxfFile.Load(output).Entities.OfType<DxfLwPolyline>().First().Vertices[0].Bulge);
    }

    [Fact]
    public void Rotated_array_and_hatch_arcs_are_measured_where_drawn()
    {
        // A clockwise arc edge (group 73 = 0) from 0 to 180 degrees closes the hatch below its chord;
        // a polyline boundary's bulge from (200,-5) to (200,1) swings out to x = 203.
        var hatch = "0\nHATCH\n8\nCUT\n91\n2\n92\n0\n93\n2\n72\n1\n10\n-10\n20\n0\n11\n10\n21\n0\n"
            + "72\n2\n10\n0\n20\n0\n40\n10\n50\n0\n51\n180\n73\n0\n97\n0\n"
            + "92\n2\n72\n1\n73\n1\n93\n2\n10\n200\n20\n-5\n42\n1\n10\n200\n20\n1\n97\n0\n";
        var doc = DxfDocument.Load(Write(RotatedArray + hatch, Curves));

        // Only the array's four curves are primitives, starting at x=100 for the first row and
        // x=90 for the second. The hatch adds none.
        Assert.Equal([100, 100, 90, 90], doc.Primitives.Select(p => Math.Round(p.Start.X, 9)));
        // The hatch still sets the extents: its arc edge's lowest point gives min Y -10, and its
        // bulge gives max X 203. Max Y 2 comes from the turned polyline, whose chord (0,0)-(2,0)
        // becomes (100,0)-(100,2).
        Assert.Equal((-10, 2, 203), (Math.Round(doc.Min.Y, 9), Math.Round(doc.Max.Y, 9), Math.Round(doc.Max.X, 9)));
    }

    [Fact]
    public void Unknown_entity_keeps_its_place_through_save_and_load()
    {
        var doc = DxfDocument.Load(Write(Line(0, 0, 5, 0) + Text + Line(0, 1, 5, 1)));

        // A copy without the first line.
        var copy = doc.WithoutPrimitives([doc.Primitives[0]])!;
        var output = Path.Combine(_dir, "copy.dxf");
        DxfRepairer.Save(copy, output);

        var reloaded = DxfFile.Load(output);
        // TEXT keeps its place ahead of the remaining line, and its text is written out.
        Assert.Equal(["TEXT", "LINE"], reloaded.Entities.Select(e => e.EntityType.ToString()));
        Assert.Contains("Keep me", File.ReadAllText(output));
        // The remaining line is the one at y=1.
        Assert.Equal(1, Assert.IsType<DxfLine>(reloaded.Entities[1]).P1.Y);
    }

    [Fact]
    public void Bulged_closed_polyline_is_measured_as_its_arcs()
    {
        // Two half-circle bulges from (0,0) to (10,0) and back: a circle of diameter 10.
        var p = DxfDocument.Load(Write(Lw(true, (0, 0, 1), (10, 0, 1)))).Primitives.Single();

        // The length is 10π, about 31.4, checked to one decimal. The bounds run from (0,-5) to
        // (10,5).
        Assert.Equal(10 * Math.PI, p.Length, 1);
        Assert.Equal((0, -5, 10, 5), (Math.Round(p.Min.X, 3), Math.Round(p.Min.Y, 3), Math.Round(p.Max.X, 3), Math.Round(p.Max.Y, 3)));
    }

    [Fact]
    public void Closed_polylines_match_as_duplicates_whatever_their_start_vertex()
    {
        // The same 10×4 rectangle twice, with b starting at a's second vertex. Each is 28 long.
        var a = Lw(true, (0, 0, 0), (10, 0, 0), (10, 4, 0), (0, 4, 0));
        var b = Lw(true, (10, 0, 0), (10, 4, 0), (0, 4, 0), (0, 0, 0));
        var doc = DxfDocument.Load(Write(a + b));

        Assert.All(doc.Primitives, p => Assert.Equal(28, p.Length, 6));
        // The two count as one duplicate.
        Assert.Equal(1, Counts(doc)[FindingKind.DuplicatePaths]);
    }
}
