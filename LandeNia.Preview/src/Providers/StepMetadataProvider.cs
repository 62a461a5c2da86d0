/*
 * Summarizes a STEP file's header and size. The injected reader parses it, and ExtractAsync copies
 * the schema, description, author, organization and originating system into labeled pairs,
 * followed by the entity count. The work runs on the thread pool; exceptions are logged and
 * produce an empty result.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Step;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>STEP: authorship, create tool, schema, entity count - the part's paper trail.</summary>
public sealed class StepMetadataProvider : IMetadataProvider
{
    private static readonly string[] Extensions = { ".step", ".stp" };
    private readonly IStepReader _reader;
    private readonly ILogger<StepMetadataProvider> _logger;

    public StepMetadataProvider(IStepReader reader, ILogger<StepMetadataProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public Task<AssetMetadataResult> ExtractAsync(string filePath, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);
                var items = new List<KeyValuePair<string, string>>();
                // Each text field is added only when it has non-whitespace content, in this fixed
                // order, so missing header values leave no blank rows.
                if (!string.IsNullOrWhiteSpace(model.Schema)) items.Add(new("Schema", model.Schema!));
                if (!string.IsNullOrWhiteSpace(model.Description)) items.Add(new("Description", model.Description!));
                if (!string.IsNullOrWhiteSpace(model.Author)) items.Add(new("Author", model.Author!));
                if (!string.IsNullOrWhiteSpace(model.Organization)) items.Add(new("Organization", model.Organization!));
                if (!string.IsNullOrWhiteSpace(model.OriginatingSystem))
                    items.Add(new("Created with", model.OriginatingSystem!));
                // Entities is always added, and always last. When the reader flags the count as
                // approximate a plus is appended, so 15000 shows as "15,000+". Invariant
                // formatting keeps the comma grouping independent of culture.
                items.Add(new("Entities",
                    model.EntityCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                    (model.CountApproximate ? "+" : "")));

                return new AssetMetadataResult(EntityCount: model.EntityCount, Extra: items);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "STEP metadata failed for {Path}", filePath);
                return new AssetMetadataResult();
            }
        }, ct);
}
