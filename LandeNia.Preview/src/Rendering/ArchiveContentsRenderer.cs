using System.Globalization;
using LandeNia.Core.Models;
using LandeNia.Preview.Archive;
using SkiaSharp;

namespace LandeNia.Preview.Rendering;

/// <summary>
/// Draws an archive's identity from the listing it already has, for the format
/// that embeds no thumbnail.
/// </summary>
/// <remarks>
/// There is no view of an archive to screenshot, so the thumbnail shows what the
/// archive is <i>for</i>: a folder glyph, its name, its file count, and as many
/// entry names as fit. Drawing costs nothing extra because the entry names are
/// already in memory.
/// </remarks>
internal static class ArchiveContentsRenderer
{
    // Folder glyph in a 24-unit viewBox.
    private const string FolderPath =
        "M4 4h5l2 2h9a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z";

    public static PreviewResult Render(ArchiveModel model, string archiveName, PreviewRequest request)
    {
        int size = request.Size;
        (int width, int height) = SkiaThumbnailer.RenderSquarePng(size, request.OutputPath,
            request.BackgroundHex ?? "#FFFFFFFF",
            size, size, (canvas, _) =>
        {
            float margin = size * 0.09f;
            float iconSize = size * 0.17f;
            DrawFolder(canvas, margin, margin, iconSize);

            using var titleFont = new SKFont(SKTypeface.Default, size * 0.115f, 1f, 0f) { Embolden = true };
            using var countFont = new SKFont(SKTypeface.Default, size * 0.100f, 1f, 0f);
            using var entryFont = new SKFont(SKTypeface.Default, size * 0.088f, 1f, 0f);
            using var title = new SKPaint { IsAntialias = true, Color = Title };
            using var accent = new SKPaint { IsAntialias = true, Color = Accent };
            using var muted = new SKPaint { IsAntialias = true, Color = Muted };

            // Count right, title left of it: the left is where the eye is returned,
            // so what identifies the file goes there.
            canvas.DrawText(model.FileCount.ToString(CultureInfo.InvariantCulture),
                size - margin, margin + iconSize * 0.55f, SKTextAlign.Right,
                countFont, accent);

            float titleLeft = margin + iconSize + size * 0.05f;
            float titleWidth = size - titleLeft - margin - size * 0.12f;
            string shown = Ellipsise(archiveName, titleFont, titleWidth);
            canvas.DrawText(shown, titleLeft, margin + iconSize * 0.72f, SKTextAlign.Left, titleFont, title);

            float lineHeight = size * 0.110f;
            float y = margin + iconSize + size * 0.1f;
            float entryMaxWidth = size - 2 * margin;
            int drawn = 0;
            foreach (string name in model.FileNames)
            {
                // The last line that fits is kept for the marker below.
                if (y + lineHeight > size - margin) break;
                canvas.DrawText(Ellipsise(name, entryFont, entryMaxWidth),
                    margin, y, SKTextAlign.Left, entryFont, muted);
                y += lineHeight;
                drawn++;
            }

            // Say there is more rather than clip silently: a cut-off frame reads
            // as a render fault rather than as more files inside.
            int hidden = model.FileCount - drawn;
            if (hidden > 0 && y <= size - margin)
                canvas.DrawText("+" + hidden, margin, y, SKTextAlign.Left, entryFont, accent);
        });

        return PreviewResult.Ok(request.OutputPath, width, height);
    }

    private static void DrawFolder(SKCanvas canvas, float x, float y, float size)
    {
        using SKPath? path = SKPath.ParseSvgPathData(FolderPath);
        if (path is null) return;
        canvas.Save();
        canvas.Translate(x, y);
        // The glyph is a 24-unit viewBox scaled to the icon size; one factor for both axes keeps it square.
        canvas.Scale(size / 24f);
        using var paint = new SKPaint { IsAntialias = true, Color = Accent, Style = SKPaintStyle.Fill };
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Shortens a name to fit, trimming from the end and marking the cut with an ellipsis.
    /// </summary>
    private static string Ellipsise(string text, SKFont font, float maxWidth)
    {
        if (maxWidth <= 0) return string.Empty;
        if (font.MeasureText(text) <= maxWidth) return text;
        int fit = text.Length;
        while (fit > 1 && font.MeasureText(text[..fit] + "\u2026") > maxWidth) fit--;
        return text[..fit] + "\u2026";
    }

    // Fixed colours: the renderer is otherwise styleless, and a thumbnailer
    // run from a service has no app theme to bind to.
    private static readonly SKColor Title = new(0x1F, 0x23, 0x28);
    private static readonly SKColor Accent = new(0x2F, 0x81, 0xF7);
    private static readonly SKColor Muted = new(0x5A, 0x63, 0x6F);
}
