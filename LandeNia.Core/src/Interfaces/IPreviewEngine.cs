using LandeNia.Core.Models;

namespace LandeNia.Core.Interfaces;

/// <summary>
/// The pipeline entry point: returns a cached preview or generates one through the
/// matching <see cref="IPreviewProvider"/>, then updates the asset's database status.
/// </summary>
public interface IPreviewEngine
{
    /// <summary>Returns the cached preview for the asset at the given size, or generates it.</summary>
    Task<PreviewResult> GetOrCreateAsync(Asset asset, int size, CancellationToken cancellationToken);

    /// <summary>Removes cached output so the next <see cref="GetOrCreateAsync"/>
    /// re-renders from scratch instead of returning the in-memory cache or the on-disk file.</summary>
    void Invalidate(Asset asset, int size);
}
