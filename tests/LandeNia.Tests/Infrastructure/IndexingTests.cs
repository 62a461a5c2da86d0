/*
 * Scanning a watched folder into the migrated database and querying it back, and the free cap.
 */
using LandeNia.Core.Enums;
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;
using Xunit;

namespace LandeNia.Tests.Infrastructure;

public class IndexingTests
{
    /// <summary>
    /// Four files go in: the upper-case .SVG, the .dxf in a subfolder and the .stl count as assets
    /// and notes.txt does not, so the first scan adds 3. The second scan then meets one grown file,
    /// one deleted file and one untouched file.
    /// </summary>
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
        // old.stl is marked missing rather than dropped, which is why the missing-only query
        // further down still returns it.
        Assert.Equal((0, 1, 1, 1), (second.Added, second.Updated, second.Unchanged, second.MarkedMissing));

        var assets = lib.Get<IAssetRepository>();
        var chair = Assert.Single(await assets.QueryAsync(new AssetQuery { SearchText = "chair" }));
        // The file was written as chair-01.SVG, so this checks that the stored extension is
        // lower-case and still maps to the SVG type.
        Assert.Equal((".svg", AssetType.Svg), (chair.Extension, chair.AssetType));
        // Upserting an asset that is already indexed hands back its existing id instead of adding
        // a second row.
        Assert.Equal(chair.Id, await assets.UpsertAsync(chair));
        // stool.svg never exists on disk. Upserting this fresh asset must return an id that
        // GetByIdAsync can load again.
        var stool = new Asset { LibraryId = library.Id, FullPath = Path.Combine(lib.Files, "stool.svg"), FileName = "stool.svg" };
        Assert.Equal("stool.svg", (await assets.GetByIdAsync(await assets.UpsertAsync(stool)))?.FileName);
        Assert.Equal("plate.dxf", Assert.Single(await assets.QueryAsync(new AssetQuery { AssetType = AssetType.Dxf })).FileName);
        Assert.True(Assert.Single(await assets.QueryAsync(new AssetQuery { MissingOnly = true })).IsMissing);

        await lib.Get<ITagRepository>().AddAsync(chair.Id, "Seating");
        // The tag was added as "Seating" and is found by "seating". No file name contains "seat",
        // so the text search can only reach the chair through its tag.
        Assert.Equal(chair.Id, Assert.Single(await assets.QueryAsync(new AssetQuery { TagName = "seating" })).Id);
        Assert.Equal(chair.Id, Assert.Single(await assets.QueryAsync(new AssetQuery { SearchText = "seat" })).Id);
        Assert.Empty(await assets.QueryAsync(new AssetQuery { SearchText = "NOT" }));
        // This is an hour ago written at a +02:00 offset, so its clock reading is an hour ahead of
        // UTC now. The freshly written chair passes only if the filter compares instants rather
        // than clock readings.
        var hourAgo = DateTimeOffset.UtcNow.AddHours(-1).ToOffset(TimeSpan.FromHours(2));
        Assert.Single(await assets.QueryAsync(new AssetQuery { SearchText = "chair", ModifiedAfter = hourAgo }));

        // An offline root fails softly and marks nothing missing.
        var offline = await folders.AddAsync(library.Id, Path.Combine(lib.Root, "unplugged"));
        var none = await indexer.ScanFolderAsync(offline, null, CancellationToken.None);
        // The sum is zero only if the scan of the absent root counted no files and flagged no
        // assets.
        Assert.Equal(0, none.Scanned + none.MarkedMissing);
    }

    [Fact]
    public async Task Free_edition_stops_adding_at_the_cap_but_keeps_updating()
    {
        using var lib = new TempLibrary();
        var cap = lib.Get<ILicenseService>().MaxAssets!.Value;
        // i runs up to cap inclusive, so cap + 1 files are written and exactly one lies beyond the
        // free limit.
        for (var i = 0; i <= cap; i++) lib.Write($"f{i:D4}.svg", "<svg/>");
        var library = await lib.Get<ILibraryRepository>().GetOrCreateDefaultAsync();
        var folder = await lib.Get<IWatchedFolderRepository>().AddAsync(library.Id, lib.Files);
        var indexer = lib.Get<IAssetIndexer>();

        var first = await indexer.ScanFolderAsync(folder, null, CancellationToken.None);
        Assert.True(first.LimitReached);
        Assert.Equal(cap, first.Added);

        File.AppendAllText(Path.Combine(lib.Files, "f0000.svg"), " ");
        var second = await indexer.ScanFolderAsync(folder, null, CancellationToken.None);
        // The edit to f0000.svg still counts as an update, and the surplus file stays unadded,
        // which keeps LimitReached true. The count below confirms that no asset slipped past the
        // cap.
        Assert.Equal((0, 1, true), (second.Added, second.Updated, second.LimitReached));
        Assert.Equal(cap, await lib.Get<IAssetRepository>().CountAsync(new AssetQuery()));
    }

    [Fact]
    public async Task Duplicate_finder_forgets_a_twin_once_it_is_edited()
    {
        using var lib = new TempLibrary();
        lib.Write("a.svg", "<svg>same</svg>");
        var b = lib.Write("b.svg", "<svg>same</svg>");
        lib.Write("c.svg", "<svg>other!</svg>");
        var library = await lib.Get<ILibraryRepository>().GetOrCreateDefaultAsync();
        var folder = await lib.Get<IWatchedFolderRepository>().AddAsync(library.Id, lib.Files);
        var indexer = lib.Get<IAssetIndexer>();
        var finder = lib.Get<IDuplicateFinder>();
        await indexer.ScanFolderAsync(folder, null, CancellationToken.None);

        // c.svg differs in content, so a and b form the only group.
        var group = Assert.Single(await finder.FindAsync(library.Id));
        Assert.Equal(["a.svg", "b.svg"], group.Assets.Select(a => a.FileName).Order());

        // The new content is 15 characters long, the same as the old, so the file size does not
        // change. Moving the write time a minute ahead gives the scan a changed timestamp as well.
        File.WriteAllText(b, "<svg>edit</svg>");
        File.SetLastWriteTimeUtc(b, DateTime.UtcNow.AddMinutes(1));
        await indexer.ScanFolderAsync(folder, null, CancellationToken.None);
        Assert.Empty(await finder.FindAsync(library.Id));
    }
}
