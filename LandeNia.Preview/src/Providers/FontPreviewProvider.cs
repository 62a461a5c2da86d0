/*
 * Renders a font specimen thumbnail. The typeface is loaded from the file, then SkiaThumbnailer
 * draws a large "Ag" pair and three sample lines onto a square canvas of the requested size and
 * writes the PNG to the request's output path. Cancellation propagates to the caller, other errors
 * are logged and returned as a failed result, and the typeface is disposed once rendering has
 * finished.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Preview.Rendering;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace LandeNia.Preview.Providers;

/// <summary>TTF/OTF: a large glyph pair over an alphabet and digit specimen.</summary>
public sealed class FontPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = { ".ttf", ".otf" };
    private readonly ILogger<FontPreviewProvider> _logger;

    public FontPreviewProvider(ILogger<FontPreviewProvider> logger) => _logger = logger;

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        Task.Run(() =>
        {
            SKTypeface? typeface = null;
            try
            {
                // Index 0 selects the first face in the file; a null typeface is reported as
                // "font_unreadable" before any drawing starts.
                typeface = SKTypeface.FromFile(filePath, 0);
                if (typeface == null)
                    return PreviewResult.Failed("font_unreadable", "Typeface could not be loaded");

                var size = request.Size;
                // All layout scales with size: at 512 px the margin is 40.96 px, and the hero text
                // is 204.8 px with its baseline at 225.28.
                var margin = size * 0.08f;

                var (width, height) = SkiaThumbnailer.RenderSquarePng(
                    request.Size, request.OutputPath, request.BackgroundHex ?? "#FFFFFFFF",
                    size, size,
                    (canvas, _) =>
                    {
                        using var ink = new SKPaint { IsAntialias = true, Color = new SKColor(0x1A, 0x1D, 0x21) };

                        // Hero glyphs, then alphabet and digit lines.
                        using (var heroFont = new SKFont(typeface, size * 0.4f))
                            canvas.DrawText("Ag", margin, size * 0.44f, SKTextAlign.Left, heroFont, ink);

                        var lines = new[] { "ABCDEFGHIJKLM", "abcdefghijklm", "0123456789" };
                        // Sample baselines start at 60% of the height and step by 13.5%, so at 512
                        // px they fall at 307.2, 376.32 and 445.44.
                        var y = size * 0.6f;
                        foreach (var line in lines)
                        {
                            using var lineFont = new SKFont(typeface, size * 0.115f);
                            canvas.DrawText(line, margin, y, SKTextAlign.Left, lineFont, ink);
                            y += size * 0.135f;
                        }
                    });

                return PreviewResult.Ok(request.OutputPath, width, height);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that a cancelled request is not reported as a preview failure.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Font preview failed for {Path}", filePath);
                return PreviewResult.Failed("preview_failed", ex.Message);
            }
            finally
            {
                typeface?.Dispose();
            }
        }, ct);
}
