using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LandeNia.App.Localization;
using LandeNia.Core.Models;
using Microsoft.Extensions.Logging;

namespace LandeNia.App.ViewModels;

/// <summary>
/// One row of the inspector's Recipes section: the recipe plus its pre-rendered bits.
/// </summary>
public sealed class RecipeRowViewModel
{
    public RecipeRowViewModel(RecipeInfo recipe)
    {
        // Id, Name and Notes all read through Recipe, so they always reflect that single instance.
        Recipe = recipe;
        // The photo is decoded once, here in the constructor, so later binding reads of Photo and
        // HasPhoto never touch the file again.
        Photo = LoadPhoto(recipe.PhotoPath);
    }

    /// <summary>The recipe this row represents.</summary>
    public RecipeInfo Recipe { get; }

    /// <summary>Row key: the recipe's id.</summary>
    public long Id => Recipe.Id;

    /// <summary>Recipe name.</summary>
    public string Name => Recipe.Name;

    /// <summary>Pre-formatted parameters line: "Power 40  ·  Speed 800  ·  Passes 2".</summary>
    public string Summary
    {
        get
        {
            // Summary is rebuilt from the Localizer on every read, so the labels follow the
            // current language when it is read again.
            string dot = "  ·  ";
            return string.Join(dot,
                $"{Localizer.Instance["Recipe_Power"]} {Recipe.Power}",
                $"{Localizer.Instance["Recipe_Speed"]} {Recipe.Speed}",
                $"{Localizer.Instance["Recipe_Passes"]} {Recipe.Passes}");
        }
    }

    /// <summary>Non-empty material / machine / tool parts joined with a dot; empty string when there are none.</summary>
    public string Context
    {
        get
        {
            string[] parts = { Recipe.Material, Recipe.Machine, Recipe.Tool };
            // Blank parts are dropped before joining, so a recipe with only a machine yields just
            // that name, with no stray separators.
            return string.Join(" · ", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    /// <summary>True when there is any context text to show.</summary>
    public bool HasContext => Context.Length > 0;

    /// <summary>The recipe notes; may be empty.</summary>
    public string Notes => Recipe.Notes;

    /// <summary>True when notes are non-blank.</summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Recipe.Notes);

    /// <summary>Decoded thumbnail of the recipe photo, or null when there is no photo or it fails to load.</summary>
    public Bitmap? Photo { get; }

    /// <summary>True when <see cref="Photo"/> is non-null.</summary>
    public bool HasPhoto => Photo is not null;

    /// <summary>
    /// Decodes the recipe photo file to a bitmap 220 px wide. Invalid, missing, or
    /// undecodable input yields null rather than throwing; the row then shows no thumbnail.
    /// </summary>
    private static Bitmap? LoadPhoto(string? path)
    {
        // Blank or missing paths return early, so the common no-photo case never reaches the try
        // block.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            using FileStream stream = File.OpenRead(path);
            // Decodes straight to 220 px wide so the full-size photo is never held in memory; the
            // height follows the source aspect ratio. The stream is disposed once decoding
            // returns.
            return Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            // Corrupt/unsupported photo: degrade to no thumbnail rather than fail the whole row.
            return null;
        }
    }
}

/// <summary>
/// One row of the watched-folder list: the folder's id and its path.
/// </summary>
public sealed record WatchedFolderRow(long Id, string Path);

/// <summary>
/// One row of the format-status list: a format and its human-readable status label.
/// </summary>
public sealed record FormatStatusRow(string Format, string Status);
