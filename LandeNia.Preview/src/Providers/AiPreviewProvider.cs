/*
 * Previews .ai files by passing the path to PdfPreviewProvider.RenderFirstPage on a thread-pool
 * task. If that render does not succeed, the result becomes the failure code "ai_no_pdf_stream".
 * The token only stops the task from starting; it is not passed to the render.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.Preview.Providers;

/// <summary>
/// Previews Illustrator files through their embedded PDF stream.
/// </summary>
public sealed class AiPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".ai"];
    private readonly ILogger<AiPreviewProvider> _logger;

    public AiPreviewProvider(ILogger<AiPreviewProvider> logger)
    {
        _logger = logger;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath)
        => Path.GetExtension(filePath).Equals(".ai", StringComparison.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
        => Task.Run(() =>
        {
            var result = PdfPreviewProvider.RenderFirstPage(filePath, request, _logger);
            // The renderer's own failure result is replaced, so callers see the same failure code
            // for every .ai file that cannot be rendered.
            return result.Success ? result : PreviewResult.Failed("ai_no_pdf_stream");
        }, ct);
}
