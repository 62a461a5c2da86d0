namespace LandeNia.App.ViewModels;

/// <summary>One row of the format-support card: an asset format and its state.</summary>
public sealed record FormatStatusRow(string Format, string Status);
