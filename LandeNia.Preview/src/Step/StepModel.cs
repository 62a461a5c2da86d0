namespace LandeNia.Preview.Step;

/// <summary>
/// Header metadata and an entity count read from a STEP file.
/// </summary>
public sealed class StepModel
{
    /// <summary>The schema named in FILE_SCHEMA, null when absent.</summary>
    public string? Schema { get; set; }

    /// <summary>The first FILE_DESCRIPTION string, null when absent or empty.</summary>
    public string? Description { get; set; }

    /// <summary>The name recorded in FILE_NAME.</summary>
    public string? Name { get; set; }

    /// <summary>The first author recorded in FILE_NAME.</summary>
    public string? Author { get; set; }

    /// <summary>The first organisation recorded in FILE_NAME.</summary>
    public string? Organization { get; set; }

    /// <summary>The originating system recorded in FILE_NAME.</summary>
    public string? OriginatingSystem { get; set; }

    /// <summary>The number of entity instances found.</summary>
    public int EntityCount { get; set; }

    /// <summary>True when only part of the file was scanned, so the count is a lower bound.</summary>
    public bool CountApproximate { get; set; }
}
