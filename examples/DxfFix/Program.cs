/* Example for the DXFFix.Core library: loads the DXF named on the command line, prints its analysis,
   writes the repaired <name>_fixed.dxf and a copy with its blocks exploded (<name>_exploded.dxf). */
using DXFFix.Core.Diagnostics;
using DXFFix.Core.Dxf;
using DXFFix.Core.Explode;
using DXFFix.Core.Repair;

// Exactly one argument, the DXF path, is accepted; with none or several, usage goes to standard
// error and the process exits with 1.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/DxfFix -- file.dxf");
    return 1;
}

// The one loaded document feeds the analysis, the repair and the explode step below.
var doc = DxfDocument.Load(args[0]);
var report = new DxfAnalyzer().Analyze(doc);
Console.WriteLine($"{doc.Path}: {doc.EntityCount} entities, {doc.Primitives.Count} paths, units {doc.RawUnits}, {doc.Width:0.##} x {doc.Height:0.##}");
foreach (var f in report.Findings)
{
    Console.WriteLine($"  [{f.Severity}] {f.Kind}: {f.Message}");
}

Console.WriteLine($"Verdict: {report.Verdict} ({report.TotalIssues} issue(s))");

var fixedPath = DxfRepairer.SuggestOutputPath(args[0]);
var repair = new DxfRepairer().Repair(doc, new RepairOptions { CloseNearContours = true }, fixedPath);
Console.WriteLine($"Repaired: {fixedPath} ({repair.MicroRemoved} tiny, {repair.DuplicatesRemoved} duplicate(s) removed, " +
                  $"{repair.ContoursClosed} contour(s) closed, {repair.GapsBridged} gap(s) bridged)");

// The exploded copy goes in the folder of the repaired one: for plans/part.dxf it is named
// part_exploded.dxf, in fixedPath's folder, or in "." when GetDirectoryName gives null.
var explodedPath = Path.Combine(Path.GetDirectoryName(fixedPath) ?? ".", Path.GetFileNameWithoutExtension(args[0]) + "_exploded.dxf");
var explode = DxfExploder.Explode(doc, explodedPath);
Console.WriteLine($"Exploded: {explodedPath} ({explode.InsertsExploded} insert(s), {explode.TotalLifted} entities lifted, " +
                  $"{explode.Skipped} skipped, {explode.Unresolved} unresolved)");
// Exit code 0 is returned once analysis, repair and explode have all run.
return 0;
