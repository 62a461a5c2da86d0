/*
 * Renders a DXF's geometry to the request's output path on a thread-pool thread: IDxfReader parses
 * the file, DxfRenderer draws it, and empty drawings or errors become failed results while
 * cancellation propagates.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Dxf;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>Renders the DXF's full-extent vector geometry.</summary>
public sealed class DxfPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".dxf"];

    private readonly IDxfReader _reader;
    private readonly ILogger<DxfPreviewProvider> _logger;

    public DxfPreviewProvider(IDxfReader reader, ILogger<DxfPreviewProvider> logger)
    {
        _reader = reader;
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                var model = _reader.Read(filePath);
                // Checked between parsing and rendering so a cancelled request does not write an
                // output file.
                ct.ThrowIfCancellationRequested();

                // The background defaults to transparent when the request gives none.
                var dims = DxfRenderer.Render(model, request.Size, request.OutputPath,
                    request.BackgroundHex ?? "#00000000");
                // A null from the renderer means nothing renderable was found, reported as
                // dxf_empty rather than preview_failed.
                return dims is { } d
                    ? PreviewResult.Ok(request.OutputPath, d.Width, d.Height)
                    : PreviewResult.Failed("dxf_empty", "No renderable geometry");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DXF preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
        }, ct);
}
