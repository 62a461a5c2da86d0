namespace LandeNia.Core.Models;

/// <summary>A logical collection of assets backed by one or more watched folders.</summary>
public sealed class Library
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
