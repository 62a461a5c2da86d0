namespace DXFFix.Core.Diagnostics;

/// <summary>
/// Seuils de tolérance configurables depuis les paramètres.
/// Port de <c>Tolerances</c> (dataclass de <c>cli.py</c>).
/// </summary>
public sealed class Tolerances
{
    /// <summary>Rayon de recherche des extrémités voisines.</summary>
    public double Snap { get; init; } = 0.0001;

    /// <summary>Écart max considéré comme refermable.</summary>
    public double Gap { get; init; } = 0.05;

    /// <summary>En-deçà, tracé minuscule / longueur nulle.</summary>
    public double Micro { get; init; } = 0.001;

    /// <summary>Tolérance géométrique de correspondance des doublons.</summary>
    public double MatchTol { get; init; } = 0.4;

    /// <summary>
    /// Returns a new instance on each access, so callers never share one object.
    /// </summary>
    public static Tolerances Default => new();
}
