namespace LandeNia.App.ViewModels;

/// <summary>A "KEY value" row shown in the 04 specs panel.</summary>
public sealed record MetadataRow(string Key, string Value);
