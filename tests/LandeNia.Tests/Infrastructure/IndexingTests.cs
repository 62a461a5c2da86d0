/*
 * Scanning a watched folder into the migrated database and querying it back, and the free cap.
 */
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using Xunit;

namespace LandeNia.Tests.Infrastructure;

public class IndexingTests
{
    [Fact]
    public async Task Scan_adds_updates_marks_missing_and_queries_by_text_type_and_tag()
    {
        using var lib = new TempLibrary();
        var library = await lib.Get<ILibraryRepository>().GetOrCreateDefaultAsync();
        var folders = lib.Get<IWatchedFolderRepository>();
        var folder = await folders.AddAsync(library.Id, lib.Files);
        lib.Write("chair-01.SVG", "<svg/>");
        var plate = lib.Write("sub/plate.dxf", "0\nEOF\n");
        var gone = lib.Write("old.stl", "solid");
        lib.Write("notes.txt", "not an asset");
        var indexer = lib.Get<IAssetIndexer>();

        var first = await indexer.ScanFolderAsync(folder, null, CancellationToken.None);
        Assert.Equal((3, 0, 0), (first.Added, first.Updated, first.MarkedMissing));

        File.AppendAllText(plate, "more");
        File.Delete(gone);
        var second = await indexer.ScanFolderAsync(folder, null, CancellationToken.None);
        Assert.Equal((0, 1, 1, 1), (second.Added, second.Updated, second.Unchanged, second.MarkedMissing));

        var assets = lib.Get<IAssetRepository>();
        var chair = Assert.Single(await assets.QueryAsync(new AssetQuery { SearchText = "chair" }));
        Assert.Equal((".svg", AssetType.Svg), (chair.Extension, chair.AssetType));
        Assert.Equal("plate.dxf", Assert.Single(await assets.QueryAsync(new AssetQuery { AssetType = AssetType.Dxf })).FileName);
        Assert.True(Assert.Single(await assets.QueryAsync(new AssetQuery { MissingOnly = true })).IsMissing);

        await lib.Get<ITagRepository>().AddAsync(chair.Id, "Seating");
        Assert.Equal(chair.Id, Assert.Single(await assets.QueryAsync(new AssetQuery { TagName = "seating" })).Id);
        Assert.Equal(chair.Id, Assert.Single(await assets.QueryAsync(new AssetQuery { SearchText = "seat" })).Id);

        // An offline root fails softly and marks nothing missing.
        var offline = await folders.AddAsync(library.Id, Path.Combine(lib.Root, "unplugged"));
        var none = await indexer.ScanFolderAsync(offline, null, CancellationToken.None);
        Assert.Equal(0, none.Scanned + none.MarkedMissing);
    }
}
