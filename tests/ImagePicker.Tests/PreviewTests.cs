/*
 * Tests the preview image and thumbnails shown for a group's members, and BitmapCache's byte limit
 * and least-recently-used eviction. Two members are real PNGs of known sizes and the third can't
 * be decoded, so both the loaded and the failed states are checked.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using ImagePicker.Internal;
using ImagePicker.Windows.Main;
using Xunit;

namespace ImagePicker.Tests;

public class PreviewTests
{
    private static async Task<MainWindowModel> OpenGroupWithBrokenMemberAsync(Workspace workspace)
    {
        // Sizes of 40×30 and 10×20 make each scaled result easy to check; a/3.png cannot be
        // decoded.
        workspace.Image("a/1.png", 40, 30);
        workspace.Image("a/2.png", 10, 20);
        workspace.Broken("a/3.png");
        var (_, model) = await workspace.OpenAsync();
        return model;
    }

    [AvaloniaFact]
    public async Task Preview_ShowsCurrentMember_BrokenFileFails()
    {
        using var workspace = new Workspace();
        var model = await OpenGroupWithBrokenMemberAsync(workspace);

        // The preview follows the current member; NextMember moves it on to the next file.
        await Workspace.WaitUntil(() => model.PreviewImage.Value is not null);
        Assert.Equal(new PixelSize(40, 30), model.PreviewImage.Value!.PixelSize);

        model.NextMemberCommand.Execute();
        await Workspace.WaitUntil(() => model.PreviewImage.Value?.PixelSize == new PixelSize(10, 20));
        Assert.Equal("a/2.png", model.CurrentMemberPathText.Value);

        model.NextMemberCommand.Execute();
        await Workspace.WaitUntil(() => model.PreviewFailed.Value);
        Assert.Null(model.PreviewImage.Value);
    }

    [AvaloniaFact]
    public async Task Thumbnails_LongEdgeIs256_BrokenFileFails()
    {
        using var workspace = new Workspace();
        var model = await OpenGroupWithBrokenMemberAsync(workspace);

        // Thumbnails decode off the UI thread, so the wait lasts until each of the three has
        // either loaded or failed.
        await Workspace.WaitUntil(() => model.Thumbnails.Value.Count == 3
            && model.Thumbnails.Value.All(item => item.Thumbnail.Value is not null || item.IsFailed.Value));
        var items = model.Thumbnails.Value;
        // Long edge 256: 40×30 scales by 256/40 = 6.4 to 256×192, and 10×20 scales by 256/20 =
        // 12.8 to 128×256.
        Assert.Equal(new PixelSize(256, 192), items[0].Thumbnail.Value!.PixelSize);
        Assert.Equal(new PixelSize(128, 256), items[1].Thumbnail.Value!.PixelSize);
        Assert.True(items[2].IsFailed.Value);
    }

    [AvaloniaFact]
    public async Task BitmapCache_RefusesLargeFile_DropsLeastRecentlyUsed()
    {
        using var workspace = new Workspace();
        string a = workspace.Image("a.png");
        string b = workspace.Image("b.png");
        string c = workspace.Image("c.png");

        // A limit one byte below a.png's size makes Load throw IOException before any decode.
        var tooSmall = new BitmapCache(maxFileSizeBytes: new FileInfo(a).Length - 1, maxCachedFileCount: 2);
        await Assert.ThrowsAsync<IOException>(() => tooSmall.GetImageAsync(a));

        // Capacity 2: a and b are loaded, then a is read again, so the order is a, b; prefetching
        // c puts it first and the count of 3 drops the last entry, b.
        var cache = new BitmapCache(maxFileSizeBytes: 1024 * 1024, maxCachedFileCount: 2);
        var firstA = await cache.GetImageAsync(a);
        var firstB = await cache.GetImageAsync(b);
        Assert.Same(firstA, await cache.GetImageAsync(a));
        await cache.TryPrefetchAsync(c, CancellationToken.None);

        // b was the least recently used when c came in, so only b is decoded again.
        Assert.Same(firstA, await cache.GetImageAsync(a));
        // b was dropped, so it is decoded again into a new Bitmap.
        Assert.NotSame(firstB, await cache.GetImageAsync(b));
    }
}
