using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>Persistence for a file's related sidecar recipes — the smaller files
/// (JPEGs, thumbnails, a second export format, alternative formats of the same design)
/// that logically belong with it, recorded per source file.</summary>
public interface IRecipeRepository
{
    Task<IReadOnlyList<RecipeInfo>> GetForAssetAsync(long assetId, CancellationToken ct = default);

    Task<RecipeInfo> CreateAsync(RecipeInfo recipe, CancellationToken ct = default);

    Task DeleteAsync(long recipeId, CancellationToken ct = default);
}
