/*
 * The container as the app registers it (Infrastructure + Preview + logging) on a temporary data
 * root, migrated, with a temp folder for the tiny files each test makes and helpers to read PNGs.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using LandeNia.Infrastructure;
using LandeNia.Infrastructure.Database;
using LandeNia.Infrastructure.Storage;
using LandeNia.Preview;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace LandeNia.Tests.Preview;

internal sealed class PreviewHost : IDisposable
{
    private readonly ServiceProvider _provider;

    public PreviewHost()
    {
        Root = Directory.CreateTempSubdirectory("landenia-preview-").FullName;
        Files = Directory.CreateDirectory(Path.Combine(Root, "files")).FullName;
        // AppPaths is registered after the extension methods, so if they also register it, the
        // container resolves this one, which points the data root at the temporary folder.
        var services = new ServiceCollection().AddLogging().AddLandeNiaInfrastructure().AddLandeNiaPreview();
        services.AddSingleton(new AppPaths(Path.Combine(Root, "data")));
        _provider = services.BuildServiceProvider();
        // The data folders are created before migrating, and both run in the constructor, so the
        // schema is in place before any test resolves a service.
        Get<AppPaths>().EnsureCreated();
        Get<MigrationRunner>().Migrate();
    }

    public string Root { get; }
    public string Files { get; }

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();

    public string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Files, name);
        // Names may contain subfolders, such as "a/b.png", so the parent folder is created first.
        // The path always has a parent because it is under Files.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public string Write(string name, string text) => Write(name, System.Text.Encoding.UTF8.GetBytes(text));

    public static Asset AssetFor(string path)
    {
        var info = new FileInfo(path);
        // The extension is lower-cased, so ".PNG" becomes ".png". Size and time are read from
        // disk, so the file must already exist.
        return new Asset { FullPath = path, FileName = info.Name, Extension = info.Extension.ToLowerInvariant(),
            FileSize = info.Length, ModifiedAtFs = info.LastWriteTimeUtc };
    }

    /// <summary>
    /// The size defaults to 128 unless a test asks for another.
    /// </summary>
    public Task<PreviewResult> ThumbAsync(Asset asset, int size = 128) =>
        Get<IPreviewEngine>().GetOrCreateAsync(asset, size, CancellationToken.None);

    /// <summary>The first metadata provider that handles the file, as the app picks it.</summary>
    public Task<AssetMetadataResult> MetaAsync(string path) =>
        _provider.GetServices<IMetadataProvider>().First(p => p.CanHandle(path)).ExtractAsync(path, CancellationToken.None);

    /// <summary>A solid-colour PNG of the given size.</summary>
    public static byte[] Png(int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        // Erase fills every pixel with the colour, so the image has no transparent areas.
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Width and height of the box around the pixels that aren't transparent.</summary>
    public static (int W, int H) InkBox(string png)
    {
        using var bitmap = SKBitmap.Decode(png);
        // The maximums start at -1 so that a value still below zero afterwards means no visible
        // pixel was found.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).Alpha > 0)
                    (minX, minY, maxX, maxY) = (Math.Min(minX, x), Math.Min(minY, y), Math.Max(maxX, x), Math.Max(maxY, y));
        // If visible pixels span x 3 to 6, the width is 6 - 3 + 1 = 4. A fully transparent image
        // gives (0, 0).
        return maxX < 0 ? (0, 0) : (maxX - minX + 1, maxY - minY + 1);
    }

    public static SKColor Centre(string png)
    {
        using var bitmap = SKBitmap.Decode(png);
        // For even sizes this is the pixel just right of and below the exact middle: (64, 64) in a
        // 128 by 128 image.
        return bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2);
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled SQLite connections are cleared after the provider is disposed, so they release
        // the database file before the folder is deleted. A failed delete is ignored, so cleanup
        // cannot fail a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
