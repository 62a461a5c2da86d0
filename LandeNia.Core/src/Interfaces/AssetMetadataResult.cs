/*
 * Immutable record of optional asset measurements, counts and extra key-value pairs; every
 * parameter defaults to null, so callers pass only the values they know.
 */
namespace LandeNia.Core.Interfaces;

public sealed record AssetMetadataResult(
    int? WidthPx = null,
    int? HeightPx = null,
    double? WidthUnits = null,
    double? HeightUnits = null,
    string? Units = null,
    int? EntityCount = null,
    int? LayerCount = null,
    int? PageCount = null,
    IReadOnlyList<KeyValuePair<string, string>>? Extra = null,
    bool? DxfNeedsCleaning = null);
