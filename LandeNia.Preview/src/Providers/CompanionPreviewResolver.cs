using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.Preview.Providers;

/// <summary>
/// Shared fallback for vector/container formats that cannot be rendered natively: many
/// project files (.skp, .psd, .xcs, .drawio…) ship an exported PNG/SVG/PDF sibling, which
/// is rendered through the provider that handles it.
/// </summary>
public sealed class CompanionPreviewResolver
{
    private static readonly string[] Candidates = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".tif", ".tiff", ".svg", ".pdf", ".dxf", ".ai"];

    /// <summary>
    /// Folder names that conventionally hold renders or exports of another format — so a
    /// file with the asset's base name found inside one counts as a companion.
    /// </summary>
    private static readonly HashSet<string> FormatFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "webp", "bmp", "tif", "tiff", "svg", "pdf", "dxf", "ai", "eps",
        "photo", "photos", "image", "images", "export", "exports",
        "preview", "previews", "render", "renders", "apercu", "aperçu",
        "vignette", "vignettes", "thumb", "thumbs"
    };

    private const int MaxSiblingFolders = 32;
    private readonly IServiceProvider _services;

    public CompanionPreviewResolver(IServiceProvider services) => _services = services;

    /// <summary>
    /// Finds the preferred companion: a file with the same base name in the asset's own
    /// folder, or else a file with the same base name inside a sibling format folder,
    /// chosen by format preference. Returns null when none exists.
    /// </summary>
    public static string? FindCompanion(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(directory))
        {
            return null;
        }

        var stem = Path.GetFileNameWithoutExtension(filePath);
        if (FirstMatch(directory, stem) is { } sameFolder)
        {
            return sameFolder;
        }

        var parent = Path.GetDirectoryName(directory);
        if (string.IsNullOrEmpty(parent))
        {
            return null;
        }

        List<string> siblings;
        try
        {
            // Hard cap: on a shared root a parent can hold thousands of folders, and every
            // extra enumeration here is paid again for each regenerating thumbnail.
            siblings = Directory.EnumerateDirectories(parent)
                .Where(d => !string.Equals(d, directory, StringComparison.OrdinalIgnoreCase))
                .Where(d => FormatFolderNames.Contains(Path.GetFileName(d)))
                .Take(MaxSiblingFolders)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Each candidate format is looked up in every folder before the next one, so a
        // preferred format in any sibling folder wins over a less preferred one elsewhere.
        foreach (var candidate in Candidates)
        {
            foreach (var folder in siblings)
            {
                var match = Path.Combine(folder, stem + candidate);
                if (File.Exists(match))
                {
                    return match;
                }
            }
        }

        return null;
    }

    private static string? FirstMatch(string directory, string stem)
    {
        foreach (var candidate in Candidates)
        {
            var path = Path.Combine(directory, stem + candidate);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    /// <summary>
    /// Renders the companion through the first provider that accepts it. Returns null when
    /// there is no companion or it could not be rendered, so callers can fall back to
    /// their own handling.
    /// </summary>
    public async Task<PreviewResult?> TryRenderCompanionAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        var companion = FindCompanion(filePath);
        if (companion is null)
        {
            return null;
        }

        var provider = _services.GetServices<IPreviewProvider>()
            .FirstOrDefault(p => p.CanHandle(companion));
        if (provider is null)
        {
            return null;
        }

        var result = await provider.GeneratePreviewAsync(companion, request, ct);
        return result.Success ? result : null;
    }
}
