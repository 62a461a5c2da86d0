/*
 * Readable values for metadata rows; Size is the byte-size form the settings cache line shows too.
 */
namespace LandeNia.Preview.Providers;

/// <summary>Formats metadata values for display.</summary>
public static class MetadataFormat
{
    /// <summary>A byte count in B, KB, MB or GB: whole bytes, else at most one decimal ("1.5 KB").</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:0} {units[i]}" : $"{v:0.#} {units[i]}";
    }
}
