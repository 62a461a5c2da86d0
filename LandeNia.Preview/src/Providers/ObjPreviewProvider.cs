/*
 * Renders .obj meshes: the injected reader parses the file on the thread pool, then MeshRenderer
 * draws the model, with obj_empty as the code it reports for the empty case. Cancellation is
 * rethrown; other exceptions are logged and returned as preview_failed.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Mesh;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

public sealed class ObjPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".obj"];
    private readonly IObjReader _reader;
    private readonly ILogger<ObjPreviewProvider> _logger;

    public ObjPreviewProvider(IObjReader reader, ILogger<ObjPreviewProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".obj", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                ObjModel model = _reader.Read(filePath);
                // Checked after the read because the reader takes no token, so a cancel during
                // parsing is noticed only here, before rendering starts.
                ct.ThrowIfCancellationRequested();
                return MeshRenderer.Render(model, request, "obj_empty");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "OBJ preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
