namespace LandeNia.Core.Models;

/// <summary>Registered external opener.</summary>
public sealed record ExternalApp(string Name, string Path);
