namespace LandeNia.App.ViewModels;

/// <summary>One row of the format-support card (13): an asset format and its state.</summary>
public sealed record FormatStatusRow(string Format, string Status);
