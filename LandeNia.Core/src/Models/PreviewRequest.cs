namespace LandeNia.Core.Models;

/// <summary>What to preview and where to cache it.</summary>
public sealed record PreviewRequest(int Size, string OutputPath, string? BackgroundHex = null);
