/*
 * Builds DXF metadata on a thread-pool thread: dimensions, units and counts come from IDxfReader,
 * entity-type tallies go into the Extra list, and a separate DXFFix load and analysis sets the
 * needs-cleaning flag. A failed health check only leaves that flag unknown, while a failure of the
 * main read returns an empty AssetMetadataResult.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Dxf;
using DXFFix.Core.Diagnostics;
using DXFFix.Core.Dxf;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// Extracts DXF metadata plus a health summary from the local DXFFix.Core library.
/// Logs the failure and degrades to empty metadata instead of failing the batch.
/// </summary>
public sealed class DxfMetadataProvider : IMetadataProvider
{
    private static readonly string[] Extensions = [".dxf"];

    private readonly IDxfReader _reader;
    private readonly ILogger<DxfMetadataProvider> _logger;

    public DxfMetadataProvider(IDxfReader reader, ILogger<DxfMetadataProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    public Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);

                // Version comes first, then one entry per entity type ordered by descending count;
                // ties keep EntityTypeCounts' enumeration order because OrderByDescending is
                // stable.
                var docProps = new List<KeyValuePair<string, string>>();
                if (!string.IsNullOrEmpty(model.Version))
                {
                    docProps.Add(new KeyValuePair<string, string>("Version", model.Version));
                }

                foreach (var (entityType, count) in model.EntityTypeCounts
                    .OrderByDescending(kv => kv.Value))
                {
                    // Invariant culture keeps counts as plain digits, e.g. 1234, whatever the
                    // machine's locale.
                    docProps.Add(new KeyValuePair<string, string>(
                        entityType, count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }

                // Stays null when loading or analysing throws, so DxfNeedsCleaning below becomes
                // null (unknown) rather than false.
                bool? isHealthy = null;
                try
                {
                    // Parses the file a second time with DXFFix, independently of the IDxfReader
                    // model above.
                    var dxf = DxfDocument.Load(filePath);
                    // tolerances: null — use the analyzer's own defaults.
                    var report = new DxfAnalyzer().Analyze(dxf, tolerances: null);
                    // Only duplicate paths and micro paths make the drawing unhealthy; other
                    // finding kinds are ignored.
                    isHealthy = !report.Findings.Any(f => f.Kind is FindingKind.DuplicatePaths
                        or FindingKind.MicroPaths);
                }
                catch (Exception healthEx)
                {
                    _logger.LogDebug(healthEx, "DXF health check failed for {Path}", filePath);
                }

                // Pixel sizes are null for vector input; unit sizes are null when the model has no
                // bounds.
                return new AssetMetadataResult(
                    WidthPx: null,
                    HeightPx: null,
                    WidthUnits: model.HasBounds ? Round(model.Width) : null,
                    HeightUnits: model.HasBounds ? Round(model.Height) : null,
                    Units: model.Units,
                    EntityCount: model.EntityCount,
                    LayerCount: model.Layers.Count,
                    Extra: docProps,
                    DxfNeedsCleaning: !isHealthy);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DXF metadata failed for {Path}", filePath);
                return new AssetMetadataResult();
            }
        }, ct);

    /// <summary>
    /// Two decimals, e.g. 120.456 becomes 120.46.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 2);
}
