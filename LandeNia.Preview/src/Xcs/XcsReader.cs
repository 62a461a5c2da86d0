/*
 * Reads an xTool Creative Space project (.xcs): either a JSON document or a zip package with a
 * manifest. Only the container kind and the embedded PNG preview (a base64 data URL) are read.
 */
using System.IO.Compression;

namespace LandeNia.Preview.Xcs;

/// <summary>The container kind of an .xcs project and its embedded preview.</summary>
public sealed class XcsModel
{
    /// <summary>True for the zip package, false for the plain JSON document.</summary>
    public bool IsZipPackage { get; set; }

    /// <summary>The embedded PNG's bytes, null when the project carries none.</summary>
    public byte[]? Preview { get; set; }
}

/// <summary>Reads an .xcs project.</summary>
public interface IXcsReader
{
    XcsModel Read(string path);
}

/// <summary>Finds the PNG data URL in the JSON document, or in the zip package's manifest.</summary>
public sealed class XcsReader : IXcsReader
{
    private const string DataUrl = "data:image/png;base64,";
    private const int MaxPreviewBytes = 8 * 1024 * 1024;

    public XcsModel Read(string path)
    {
        var model = new XcsModel();
        using var stream = File.OpenRead(path);
        var magic = new byte[2];
        model.IsZipPackage = stream.Read(magic, 0, 2) == 2 && magic[0] == 'P' && magic[1] == 'K';
        stream.Position = 0;

        if (!model.IsZipPackage)
        {
            using var reader = new StreamReader(stream);
            model.Preview = FindPng(reader.ReadToEnd());
            return model;
        }

        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries.Where(e =>
                     e.Name.Contains("manifest", StringComparison.OrdinalIgnoreCase)))
        {
            using var reader = new StreamReader(entry.Open());
            if (FindPng(reader.ReadToEnd()) is { } png) { model.Preview = png; break; }
        }
        return model;
    }

    /// <summary>Decodes the first PNG data URL in the text; null when absent, oversized or malformed.</summary>
    private static byte[]? FindPng(string text)
    {
        var start = text.IndexOf(DataUrl, StringComparison.Ordinal);
        if (start < 0) return null;
        start += DataUrl.Length;
        var end = text.IndexOf('"', start);
        var b64 = (end < 0 ? text[start..] : text[start..end]).Replace("\\/", "/");
        if (b64.Length / 4 * 3 > MaxPreviewBytes) return null;
        try { return b64.Length > 0 ? Convert.FromBase64String(b64) : null; }
        catch (FormatException) { return null; }
    }
}
