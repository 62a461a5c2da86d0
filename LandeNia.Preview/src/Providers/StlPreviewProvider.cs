/*
 * Renders .stl meshes by parsing the file with the injected reader on the thread pool and passing
 * the model to MeshRenderer, with stl_empty as the code it reports for the empty case.
 * Cancellation is rethrown to the caller; any other exception is logged with the path and returned
 * as preview_failed.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Rendering;
using LandeNia.Preview.Stl;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

public sealed class StlPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".stl"];
    private readonly IStlReader _reader;
    private readonly ILogger<StlPreviewProvider> _logger;

    public StlPreviewProvider(IStlReader reader, ILogger<StlPreviewProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".stl", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                StlModel model = _reader.Read(filePath);
                // The reader takes no token, so cancellation during parsing is observed only here,
                // before rendering starts.
                ct.ThrowIfCancellationRequested();
                return MeshRenderer.Render(model, request, "stl_empty");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "STL preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
