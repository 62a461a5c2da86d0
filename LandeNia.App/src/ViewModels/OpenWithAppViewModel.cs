/*
 * Wraps a discovered external app for the Open-with list, exposing its name and path alongside a
 * default flag and optional icon.
 */
using Avalonia.Media.Imaging;
using LandeNia.Core.Models;

namespace LandeNia.App.ViewModels;

/// <summary>
/// A discovered application for the Open-with flyout, with whether it is the default
/// and its icon as an Avalonia <see cref="Bitmap"/>.
/// </summary>
public sealed record OpenWithAppViewModel(ExternalApp App, bool IsDefault, Bitmap? Icon)
{
    public string Name => App.Name;
    public string Path => App.Path;
}
