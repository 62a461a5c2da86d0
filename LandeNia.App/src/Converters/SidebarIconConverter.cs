/*
 * Sidebar and collection-row icon: a geometry chosen by the row's filter kind. The binding may hand
 * over the row itself (SidebarItemViewModel), its Kind, or an AssetType (format rows all share the
 * file icon). Each geometry is parsed once, on first use, and shared.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using LandeNia.App.ViewModels;
using LandeNia.Core.Enums;

namespace LandeNia.App.Converters;

public sealed class SidebarIconConverter : IValueConverter
{
    /// <summary>
    /// Shared instance for bindings; the parsed cache belongs to each instance, so another instance
    /// parses its own copies.
    /// </summary>
    public static SidebarIconConverter Instance { get; } = new();

    /// <summary>
    /// Path strings per kind; a kind without an entry gets no icon.
    /// </summary>
    private static readonly Dictionary<SidebarFilterKind, string> Paths = new()
    {
        [SidebarFilterKind.AllFiles] = "M3 3h8v8H3zM13 3h8v8h-8zM3 13h8v8H3zM13 13h8v8h-8z",
        [SidebarFilterKind.Favorites] = "M12 20.3 3.9 12.2a4.8 4.8 0 0 1 6.8-6.8l1.3 1.3 1.3-1.3a4.8 4.8 0 0 1 6.8 6.8z",
        [SidebarFilterKind.Duplicates] = "M12 2 2 7l10 5 10-5zM4.6 11.3 2 12.6l10 5 10-5-2.6-1.3-7.4 3.7z",
        [SidebarFilterKind.Missing] = "M12 2 1 21h22zM11 9h2v6h-2zM11 17h2v2h-2z",
        [SidebarFilterKind.Format] = "M6 2h8l6 6v14H6zM13 3.5V9h5.5z",
        [SidebarFilterKind.Tag] = "M2 12V3h9l11 11-9 9zM7 6a1.5 1.5 0 1 0 0 3 1.5 1.5 0 0 0 0-3z",
        [SidebarFilterKind.Collection] = "M4 4h5l2 2h9a2 2 0 0 1 2 2v10a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2z",
        [SidebarFilterKind.Categories] = "M3 3h5v5H3zM9.5 3h5v5h-5zM16 3h5v5h-5zM3 9.5h5v5H3zM9.5 9.5h5v5h-5zM16 9.5h5v5h-5zM3 16h5v5H3zM9.5 16h5v5h-5zM16 16h5v5h-5z",
        [SidebarFilterKind.Recent] = "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM13 7h-2v6l5 3 1-1.7-4-2.3z",
    };

    /// <summary>
    /// Cache of parsed geometries, filled lazily by Convert and kept for the instance's lifetime.
    /// </summary>
    private readonly Dictionary<SidebarFilterKind, Geometry> _parsed = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The row case is checked first; an AssetType of any value maps to Format, and anything
        // else, including null, gives no kind.
        SidebarFilterKind? kind = value switch
        {
            SidebarItemViewModel item => item.Kind,
            SidebarFilterKind k => k,
            AssetType => SidebarFilterKind.Format,
            _ => null,
        };
        // A missing kind or a kind with no path string returns null, so the icon shows nothing
        // rather than throwing.
        if (kind is not { } key || !Paths.TryGetValue(key, out var path)) return null;
        // The first request for a kind parses and stores its path; later calls return the same
        // Geometry object, so every card of one kind shares it.
        if (!_parsed.TryGetValue(key, out var geometry))
            _parsed[key] = geometry = StreamGeometry.Parse(path);
        return geometry;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
