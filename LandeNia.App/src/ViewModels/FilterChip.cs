/*
 * One chip of the active-filter row: which filter it stands for and its shown text.
 */
namespace LandeNia.App.ViewModels;

/// <summary>An active filter; removing the chip resets the filter of its kind.</summary>
public sealed record FilterChip(FilterKind Kind, string Label);
