using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>Persistence for the machine recipes (material, machine, tool, power, speed,
/// passes, notes, photo) saved for an asset, recorded per source file.</summary>
public interface IRecipeRepository
{
    Task<IReadOnlyList<RecipeInfo>> GetForAssetAsync(long assetId, CancellationToken ct = default);

    Task<RecipeInfo> CreateAsync(RecipeInfo recipe, CancellationToken ct = default);

    Task DeleteAsync(long recipeId, CancellationToken ct = default);
}
