/*
 * Reads a .zip archive's listing for the archive provider, metadata and contents renderer:
 * counts, uncompressed size, top-level names, and a loose root-level image as its cover.
 */
using System.IO.Compression;

namespace LandeNia.Preview.Archive;

/// <summary>An archive's listing and, when one lies at its root, a cover image's bytes.</summary>
public sealed class ArchiveModel
{
    /// <summary>Number of file entries (folders not counted).</summary>
    public int FileCount { get; set; }

    /// <summary>Number of entries, folders included.</summary>
    public int EntryCount { get; set; }

    /// <summary>Sum of the files' uncompressed sizes, in bytes.</summary>
    public long TotalUncompressed { get; set; }

    /// <summary>Bytes of the first image at the archive's root, null when none.</summary>
    public byte[]? Preview { get; set; }

    /// <summary>Distinct first path segments, in archive order.</summary>
    public List<string> TopLevel { get; } = new();

    /// <summary>Full names of the file entries, in archive order.</summary>
    public List<string> FileNames { get; } = new();
}

/// <summary>Reads an archive's listing.</summary>
public interface IArchiveReader
{
    ArchiveModel Read(string path);
}

/// <summary>Lists a .zip with System.IO.Compression; only the cover image is decompressed.</summary>
public sealed class ArchiveReader : IArchiveReader
{
    private const long MaxPreviewBytes = 8L * 1024 * 1024;

    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp"];

    public ArchiveModel Read(string path)
    {
        var model = new ArchiveModel();
        using var archive = ZipFile.OpenRead(path);
        ZipArchiveEntry? cover = null;
        foreach (var entry in archive.Entries)
        {
            model.EntryCount++;
            var name = entry.FullName.Replace('\\', '/');
            var top = name.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (top is not null && !model.TopLevel.Contains(top)) model.TopLevel.Add(top);
            if (name.EndsWith('/')) continue;

            model.FileCount++;
            model.TotalUncompressed += entry.Length;
            model.FileNames.Add(name);
            if (cover is null && !name.Contains('/') && entry.Length is > 0 and <= MaxPreviewBytes
                && ImageExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
                cover = entry;
        }

        if (cover is not null)
        {
            using var stream = cover.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            model.Preview = ms.ToArray();
        }
        return model;
    }
}
