/*
 * Turns one recipe into display values: a localized power, speed and passes summary, a context
 * line, notes, and a reference photo. The photo is decoded once at construction. The text
 * properties are recomputed on every read.
 */
using System.IO;
using Avalonia.Media.Imaging;
using LandeNia.Core.Models;

namespace LandeNia.App.ViewModels;

/// <summary>
/// A laser recipe flattened for display + visualization: settings summary, material
/// context, and freeform notes, plus its saved reference photo when present.
/// </summary>
public sealed class RecipeRowViewModel
{
    public RecipeRowViewModel(RecipeInfo recipe)
    {
        Recipe = recipe;
        // The photo is loaded only here, so a file later changed on disk shows up only in a newly
        // built row.
        Photo = LoadPhoto(recipe.PhotoPath);
    }

    public RecipeInfo Recipe { get; }
    public long Id => Recipe.Id;
    public string Name => Recipe.Name;

    /// <summary>
    /// The localizer is read on each access, so the labels follow the current language; each label
    /// is followed by its value, and the three pairs are joined by a spaced middle dot.
    /// </summary>
    public string Summary =>
        string.Join("  ·  ",
            $"{LandeNia.App.Localization.Localizer.Instance["Recipe_Power"]} {Recipe.Power}",
            $"{LandeNia.App.Localization.Localizer.Instance["Recipe_Speed"]} {Recipe.Speed}",
            $"{LandeNia.App.Localization.Localizer.Instance["Recipe_Passes"]} {Recipe.Passes}");

    /// <summary>
    /// Blank parts are dropped: material "Birch", no machine and tool "Lens" give "Birch · Lens".
    /// When all three are blank the result is an empty string, which makes HasContext false.
    /// </summary>
    public string Context =>
        string.Join(" · ", new[] { Recipe.Material, Recipe.Machine, Recipe.Tool }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    public bool HasContext => Context.Length > 0;
    public string? Notes => Recipe.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(Recipe.Notes);
    public Bitmap? Photo { get; }
    public bool HasPhoto => Photo is not null;

    /// <summary>
    /// Decodes the saved reference photo at display width. A missing/undecodable file
    /// (deleted out from under us, bad image) yields no photo rather than an error.
    /// </summary>
    private static Bitmap? LoadPhoto(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            // Decodes the image at 220 pixels wide to keep memory low. The stream is disposed when
            // the method returns, and any read or decode error yields null.
            return Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }
}
