/*
 * One card or list row of the asset grid. It wraps the stored Asset and adds what the views
 * bind: the selection flag, the favourite and custom-thumbnail state, the lazily made thumbnail
 * and the display texts of the list columns.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LandeNia.Core.Models;

namespace LandeNia.App.ViewModels;

/// <summary>An asset as the grid and the details panel show it.</summary>
public sealed partial class AssetItemViewModel : ViewModelBase
{
    public AssetItemViewModel(Asset asset)
    {
        Asset = asset;
        _isFavorite = asset.IsFavorite;
    }

    /// <summary>The stored record; favourite and custom thumbnail changes are written back into it.</summary>
    public Asset Asset { get; }

    public long Id => Asset.Id;
    public string FullPath => Asset.FullPath;
    public string FileName => Asset.FileName;
    public bool IsMissing => Asset.IsMissing;
    public bool IsDxfDirty => Asset.DxfNeedsCleaning == true;

    /// <summary>The extension without its dot, upper case: ".dxf" shows "DXF".</summary>
    public string Extension => Asset.Extension.TrimStart('.').ToUpperInvariant();

    /// <summary>Shown on a card in place of a thumbnail that is not made yet (or can't be).</summary>
    public string TypeGlyph => Extension;

    /// <summary>1536 bytes give "1.5 KB"; sizes below 1 KB stay in bytes.</summary>
    public string SizeText => LandeNia.Preview.Providers.MetadataFormat.Size(Asset.FileSize);

    /// <summary>The folder that holds the file.</summary>
    public string Location => Asset.DirectoryPath;

    public string ModifiedText => Asset.ModifiedAtFs?.ToLocalTime().ToString("g") ?? string.Empty;

    /// <summary>The list's tags column; the grid query loads no tags, so it stays empty.</summary>
    public string Tags { get; set; } = string.Empty;

    /// <summary>Position in the list, for alternating row backgrounds.</summary>
    public int RowIndex { get; set; }

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _isFavorite;

    /// <summary>
    /// Set on the UI thread by the thumbnail service; null until the render is ready.
    /// </summary>
    [ObservableProperty] private Bitmap? _thumbnail;

    /// <summary>Set once the card is queued, so a card laid out again is not queued twice.</summary>
    public bool ThumbnailRequested { get; set; }

    public bool HasCustomThumbnail => !string.IsNullOrEmpty(Asset.CustomThumbnailPath);

    public void SetFavorite(bool favorite)
    {
        Asset.IsFavorite = favorite;
        IsFavorite = favorite;
    }

    public void SetCustomThumbnail(string? imagePath)
    {
        Asset.CustomThumbnailPath = imagePath;
        OnPropertyChanged(nameof(HasCustomThumbnail));
    }
}
