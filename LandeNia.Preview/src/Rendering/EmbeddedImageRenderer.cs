using LandeNia.Core.Models;
using SkiaSharp;

namespace LandeNia.Preview.Rendering;

/// <summary>
/// Renders an embedded preview image — TIFF or camera RAW, both of which carry
/// one as opaque bytes — into a square PNG thumbnail.
/// </summary>
/// <remarks>
/// Split from the two strategies because this is the whole of what they share;
/// keeping it out of both means neither can drift from the other on, say,
/// resampling, or what a missing preview means.
/// </remarks>
internal static class EmbeddedImageRenderer
{
    /// <summary>Decodes the bytes and thumbnails them; <paramref name="failureCode"/> is reported when there are no bytes or they will not decode.</summary>
    public static PreviewResult Render(byte[] bytes, PreviewRequest request, string failureCode)
    {
        if (bytes.Length == 0)
            return PreviewResult.Failed(failureCode, "Embedded image was empty");

        using var data = SKData.CreateCopy(bytes);
        using var image = SKImage.FromEncodedData(data);
        if (image is null)
            return PreviewResult.Failed(failureCode, "Embedded image could not be decoded");

        (int width, int height) = SkiaThumbnailer.RenderSquarePng(
            request.Size, request.OutputPath,
            request.BackgroundHex ?? "#00000000",
            image.Width, image.Height,
            (canvas, dest) => canvas.DrawImage(image, dest, SkiaThumbnailer.Sampling));

        return PreviewResult.Ok(request.OutputPath, width, height);
    }
}
