/*
 * Holds one saved machine recipe for the asset given by AssetId, with its settings, notes, photo
 * and timestamps.
 */
namespace LandeNia.Core.Models;

public sealed record RecipeInfo(
    long Id,
    long AssetId,
    string Name,
    string Material,
    string Machine,
    string Tool,
    int Power,
    int Speed,
    int Passes,
    string Notes,
    string PhotoPath,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt
);
