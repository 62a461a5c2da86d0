/*
 * Summarises a LightBurn project XML file in one forward pass. It counts Shape and CutSetting
 * elements, takes version and material attributes from the LightBurnProject element, and decodes a
 * base64 thumbnail. Element matching uses the local name only, so namespace prefixes make no
 * difference.
 */
namespace LandeNia.Preview.Lightburn;

public sealed class LightburnProject
{
    public byte[]? Thumbnail { get; set; }
    public int ShapeCount { get; set; }
    public int CutSettingCount { get; set; }
    public string? FormatVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? MaterialName { get; set; }
}

/// <summary>Reads a LightBurn project.</summary>
public interface ILightburnReader
{
    LightburnProject Read(string path);
}

public sealed class LightburnReader : ILightburnReader
{
    public LightburnProject Read(string path)
    {
        var project = new LightburnProject();
        // With DTDs prohibited, a document that contains one makes the reader throw an
        // XmlException instead of being processed.
        var settings = new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreWhitespace = true
        };
        // Stream the document: shape/cutsetting counts are unbounded on complex
        // projects, so never materialize the whole XML (or a LINQ-to-XML tree)
        // just to count. Only the prologue and the thumbnail need values.
        using var stream = File.OpenRead(path);
        using var reader = System.Xml.XmlReader.Create(stream, settings);
        while (reader.Read())
        {
            if (reader.NodeType != System.Xml.XmlNodeType.Element) continue;
            switch (reader.LocalName)
            {
                case "LightBurnProject":
                    // ??= keeps the values from the first LightBurnProject element.
                    project.FormatVersion ??= reader.GetAttribute("FormatVersion");
                    project.AppVersion ??= reader.GetAttribute("AppVersion");
                    project.MaterialName ??= reader.GetAttribute("MaterialName");
                    break;
                case "Thumbnail":
                    // Because of ??=, a Thumbnail that fails to decode leaves the value null, so a
                    // later Thumbnail element still gets a chance.
                    project.Thumbnail ??= TryDecode(reader.GetAttribute("Source"));
                    break;
                case "Shape":
                    project.ShapeCount++;
                    break;
                // Both element names add to the same count.
                case "CutSetting" or "CutSetting_Img":
                    project.CutSettingCount++;
                    break;
            }
        }
        return project;
    }

    /// <summary>
    /// Caps the decoded thumbnail at 8 MiB.
    /// </summary>
    private const int MaxThumbnailBytes = 8 * 1024 * 1024;

    /// Accepts raw base64 or `data:image/png;base64,<b64>` payloads.
    private static byte[]? TryDecode(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;
        var span = source.AsSpan().Trim();
        var comma = span.IndexOf(',');
        // For a data: URI, everything up to the first comma is dropped.
        if (span.StartsWith("data:") && comma >= 0) span = span[(comma + 1)..];
        // Estimates the decoded size before allocating: 12,000,000 characters gives 9,000,000
        // bytes, which is over 8,388,608, so null is returned.
        if (span.Length / 4 * 3 > MaxThumbnailBytes) return null;
        var raw = new byte[span.Length * 3 / 4 + 3];
        // If the fast decode fails or yields no bytes, it falls back to removing all whitespace
        // and using the throwing decoder; a FormatException there gives null.
        if (Convert.TryFromBase64Chars(span, raw, out var written) && written > 0)
            return raw[..written];
        try
        {
            var compact = string.Concat(span.ToString().Where(c => !char.IsWhiteSpace(c)));
            return compact.Length > 0 ? Convert.FromBase64String(compact) : null;
        }
        catch (FormatException) { return null; }
    }
}
