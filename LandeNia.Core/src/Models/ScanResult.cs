/*
 * Tallies the outcome of one scan batch in settable counters.
 */
namespace LandeNia.Core.Models;

/// <summary>Outcome of a scan batch.</summary>
public sealed class ScanResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int MarkedMissing { get; set; }
    /// <summary>
    /// Missing files are not counted: Added 2, Updated 1 and Unchanged 4 give 7.
    /// </summary>
    public int Scanned => Added + Updated + Unchanged;
    public bool LimitReached { get; set; }
}
