using System;
using System.IO;
using LandeNia.Core.Models;
using SkiaSharp;

namespace LandeNia.Preview.Rendering;

/// <summary>Shared square-thumbnail composition: clear to the requested background and aspect-fit-center the content inside it.</summary>
/// <remarks>
/// One implementation rather than per-strategy resizing and PNG-encoding glue, so every thumbnail gets the same fitting,
/// resampling and encoding instead of re-deriving them per format.
/// </remarks>
internal static class SkiaThumbnailer
{
    /// <summary>
    /// Margin between the content's bounding box and the square's edge, as a fraction of the side.
    /// </summary>
    /// <remarks>
    /// Uniform rather than per-axis, so a wide part does not crowd the left and right and leave the rest of
    /// the square empty as though it were a small one.
    /// </remarks>
    private const float MarginFraction = 0.06f;

    /// <summary>
    /// Cubic downscaling, pinned explicitly.
    /// </summary>
    /// <remarks>
    /// Pinning it means a render does not change character with the library's default, and states the
    /// intent: a shrink should be smooth, because a visible weight shift between the original and the
    /// preview is worse than a softer preview.
    /// </remarks>
    public static readonly SKSamplingOptions Sampling = new(SKCubicResampler.Mitchell);

    /// <summary>
    /// Draws what <paramref name="draw"/> produces into a <paramref name="size"/> square and writes it as a
    /// PNG to <paramref name="outputPath"/>.
    /// </summary>
    public static (int Width, int Height) RenderSquarePng(int size, string outputPath, string backgroundHex,
        float srcWidth, float srcHeight, Action<SKCanvas, SKRect> draw)
    {
        using var surface = SKSurface.Create(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(ParseColor(backgroundHex));

        SKRect dest = FitRect(size, srcWidth, srcHeight);
        draw(canvas, dest);
        canvas.Flush();

        using SKImage image = surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        WriteAtomically(data, outputPath);
        return (size, size);
    }

    /// <summary>
    /// Writes to a uniquely named sibling of <paramref name="outputPath"/> and renames it into place, rather
    /// than creating <paramref name="outputPath"/> directly.
    /// </summary>
    /// <remarks>
    /// Matters when two renderers draw the same item at once: creating the file in place would let one
    /// reader see the other's partial write. The rename is atomic on common filesystems, so a reader sees
    /// either the old file or the new one. If the rename fails because the other renderer finished first,
    /// both files hold the same render and losing the race is harmless; a failed write of the temp file
    /// is a real failure even when an older render is in place.
    /// </remarks>
    private static void WriteAtomically(SKData data, string outputPath)
    {
        string temp = $"{outputPath}.{Guid.NewGuid():N}.tmp";
        bool written = false;
        try
        {
            using (var stream = File.Create(temp))
                data.SaveTo(stream);
            written = true;

            File.Move(temp, outputPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            // The loser of a cross-process race lands here and is fine: a file is there, and both renderers
            // wrote the same render. Anything else is a real failure and is left to propagate.
            if (!written || !File.Exists(outputPath)) throw;
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best effort; a stale temp file is merely left behind.
        }
    }

    /// <summary>Fits a bitmap into a padded square PNG on the request's background, or on <paramref name="defaultBackground"/> when it names none.</summary>
    public static PreviewResult RenderBitmap(SKBitmap bitmap, PreviewRequest request, string defaultBackground)
    {
        using var image = SKImage.FromBitmap(bitmap);
        (int W, int H) = RenderSquarePng(request.Size, request.OutputPath,
            request.BackgroundHex ?? defaultBackground, bitmap.Width, bitmap.Height,
            (canvas, dest) => canvas.DrawImage(image, dest, Sampling));
        return PreviewResult.Ok(request.OutputPath, W, H);
    }

    /// <summary>Returns the largest rectangle of the same aspect as (srcWidth, srcHeight) that fits inside the square, inset by MarginFraction per side, centered.</summary>
    /// <remarks>
    /// Aspect is preserved and the rectangle is centered, so a landscape source letterboxes with the background above and below
    /// rather than stretching. Degenerate zero-dimension input falls back to the whole square so a malformed source cannot NaN the layout.
    /// </remarks>
    private static SKRect FitRect(int size, float srcWidth, float srcHeight)
    {
        if (srcWidth <= 0 || srcHeight <= 0)
            return SKRect.Create(0, 0, size, size);

        float target = size * (1f - 2f * MarginFraction);
        float scale = Math.Min(target / srcWidth, target / srcHeight);
        float w = srcWidth * scale;
        float h = srcHeight * scale;
        float left = (size - w) / 2f;
        float top = (size - h) / 2f;
        return SKRect.Create(left, top, w, h);
    }

    private static SKColor ParseColor(string hex) =>
        !string.IsNullOrWhiteSpace(hex) && SKColor.TryParse(hex, out SKColor c) ? c : SKColors.Transparent;
}
