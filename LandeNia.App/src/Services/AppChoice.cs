/*
 * Pairs an application name and path with an optional icon.
 */
using Avalonia.Media.Imaging;

namespace LandeNia.App.Services;

public sealed record AppChoice(string Name, string Path, Bitmap? Icon);
