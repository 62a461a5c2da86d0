namespace LandeNia.App.ViewModels;

/// <summary>A "KEY value" row shown in the specs panel.</summary>
public sealed record MetadataRow(string Key, string Value);
