using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LandeNia.Preview.Step;

/// <summary>Reads a STEP file's header and entity count.</summary>
public interface IStepReader
{
    StepModel Read(string path);
}

/// <summary>
/// Header metadata plus a cheap entity count for an ISO 10303-21 file, without
/// attempting geometry.
/// </summary>
/// <remarks>
/// STEP is text, so the header needs a read regardless, and the entity count
/// is a pattern count over text already in memory.
/// </remarks>
public sealed class StepReader : IStepReader
{
    /// <summary>How much of the file to read and scan, header and all.</summary>
    /// <remarks>
    /// The cap keeps the read bounded—a multi-gigabyte CAD export must not load
    /// whole—and is made visible rather than disguised by flagging the count
    /// <see cref="StepModel.CountApproximate"/>.
    /// </remarks>
    private const int MaxScanBytes = 32 * 1024 * 1024;

    /// <summary>
    /// Reads the header and counts instances. Case-insensitive matching reflects
    /// STEP keywords being case-insensitive.
    /// </summary>
    public StepModel Read(string path)
    {
        var model = new StepModel();
        long length = new FileInfo(path).Length;
        model.CountApproximate = length > MaxScanBytes;

        byte[] buffer = new byte[(int)Math.Min(length, MaxScanBytes)];
        using (var stream = File.OpenRead(path))
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) break;
                read += n;
            }
        }

        string text = Encoding.ASCII.GetString(buffer);
        string header = HeaderSection(text);

        Match m = FileSchema.Match(header);
        if (m.Success) model.Schema = Clean(m.Groups[1].Value);

        m = FileDescription.Match(header);
        if (m.Success && m.Groups[1].Value.Length > 0)
            model.Description = Clean(m.Groups[1].Value);

        ParseFileName(header, model);

        model.EntityCount = Entity.Matches(text).Count;

        return model;
    }

    /// <summary>
    /// Just the HEADER section, bounded by HEADER and its terminating ENDSEC.
    /// </summary>
    /// <remarks>
    /// Restricting the header regexes to this text means a DATA-section entity
    /// that happens to be named FILE_NAME cannot be returned as the file's
    /// origin. Falls back to the start of the (already capped) text when the
    /// HEADER marker is absent, so a slightly malformed file still yields something.
    /// </remarks>
    private static string HeaderSection(string text)
    {
        int start = text.IndexOf("HEADER", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
            return text.Length <= 8192 ? text : text[..8192];
        int end = text.IndexOf("ENDSEC", start, StringComparison.OrdinalIgnoreCase);
        if (end <= start) return text[start..];
        return text[start..end];
    }

    /// <summary>
    /// Pulls name, author, organisation, and originating system out of the
    /// FILE_NAME entity.
    /// </summary>
    /// <remarks>
    /// The parameter list is located with IndexOf and sliced with that literal
    /// range rather than a quantifier-bearing regex with a lazy group: a regex
    /// over the whole untrusted header is a ReDoS vector. Splitting this one
    /// fixed-shape entity by hand leaves only constant regexes in the reader.
    /// </remarks>
    private static void ParseFileName(string header, StepModel model)
    {
        int key = header.IndexOf("FILE_NAME", StringComparison.OrdinalIgnoreCase);
        if (key < 0) return;
        int open = header.IndexOf('(', key);
        int close = header.IndexOf(';', key);
        // A semicolon inside a quoted string leaves an odd number of quotes before it.
        while (open >= 0 && close > open && header[open..close].Count(c => c == '\'') % 2 == 1) close = header.IndexOf(';', close + 1);
        if (open < 0 || close < 0 || close <= open) return;

        string body = header[(open + 1)..close];
        var fields = SplitTopLevel(body);
        model.Name = FirstString(fields.ElementAtOrDefault(0));
        model.Author = FirstString(fields.ElementAtOrDefault(2));
        model.Organization = FirstString(fields.ElementAtOrDefault(3));
        model.OriginatingSystem = FirstString(fields.ElementAtOrDefault(5));
    }

    /// <summary>
    /// Splits a parameter list on commas that are not inside a quoted string or
    /// a nested parameter list. A string may itself contain a comma (a file name
    /// does), so the split must be quote- and depth-aware rather than a blind split.
    /// </summary>
    private static System.Collections.Generic.List<string> SplitTopLevel(string body)
    {
        var parts = new System.Collections.Generic.List<string>();
        int depth = 0;
        bool inQuote = false;
        int start = 0;
        for (int i = 0; i < body.Length; i++)
        {
            char c = body[i];
            if (c == '\'') { inQuote = !inQuote; continue; }
            if (inQuote) continue;
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0)
            {
                parts.Add(body[start..i]);
                start = i + 1;
            }
        }
        parts.Add(body[start..]);
        return parts;
    }

    /// <summary>
    /// The content of a STEP string-or-list parameter: the first quoted atom in
    /// the field, cleaned of escapes. An empty list "()" or an empty first string
    /// yields null — enough for display metadata; the values are identifying
    /// labels, not compared.
    /// </summary>
    private static string? FirstString(string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return null;
        int open = field.IndexOf('\'');
        if (open < 0) return null;
        int close = field.IndexOf('\'', open + 1);
        if (close <= open) return null;
        string value = Clean(field[(open + 1)..close]);
        return value.Length > 0 ? value : null;
    }

    /// <summary>Removes the STEP \X\ escape prefix and surrounding whitespace.</summary>
    private static string Clean(string s) =>
        s.Replace("\\X\\", string.Empty).Trim();

    // Compiled once per process: these run over a header that, while small,
    // is attacker-influenced bytes.
    private static readonly Regex FileSchema = new(
        @"FILE_SCHEMA\s*\(\s*\(\s*'([^']*)'",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex FileDescription = new(
        @"FILE_DESCRIPTION\s*\(\s*\(\s*'([^']*)'",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Entity = new(
        @"#\d+\s*=", RegexOptions.Compiled);
}
