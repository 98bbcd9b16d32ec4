using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace ImagePicker.Internal;

/// <summary>
/// Decodes image files off the UI thread and keeps the most recently used ones. A dropped Bitmap
/// is not disposed, because the view may still show it; a failed decode is not kept, so the next
/// request tries again.
/// </summary>
public class BitmapCache
{
    private sealed record Entry(string FilePath, Task<Bitmap> Image);

    private readonly long _maxFileSizeBytes;
    private readonly int _maxCachedFileCount;
    private readonly object _gate = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Most recently used first.
    /// </summary>
    private readonly LinkedList<Entry> _order = new();

    public BitmapCache(long maxFileSizeBytes, int maxCachedFileCount)
    {
        _maxFileSizeBytes = maxFileSizeBytes;
        _maxCachedFileCount = maxCachedFileCount;
    }

    /// <summary>
    /// Throws when the file is missing, larger than the byte limit or not a decodable image. The
    /// token cancels the wait; a decode already started still finishes into the cache.
    /// </summary>
    public Task<Bitmap> GetImageAsync(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return GetOrStartLoad(filePath).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the file into the cache unless it is held or loading already; false when it failed.
    /// </summary>
    public async Task<bool> TryPrefetchAsync(string filePath, CancellationToken cancellationToken)
    {
        try
        {
            await GetImageAsync(filePath, cancellationToken);
            return true;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    protected virtual Bitmap Decode(Stream stream) => new(stream);

    private Task<Bitmap> GetOrStartLoad(string filePath)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(filePath, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                return node.Value.Image;
            }

            var image = Task.Run(() => Load(filePath));
            node = _order.AddFirst(new Entry(filePath, image));
            _entries[filePath] = node;
            if (_order.Count > _maxCachedFileCount)
            {
                _entries.Remove(_order.Last!.Value.FilePath);
                _order.RemoveLast();
            }

            image.ContinueWith(_ => Forget(node), CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
            return image;
        }
    }

    private Bitmap Load(string filePath)
    {
        long size = new FileInfo(filePath).Length;
        if (size > _maxFileSizeBytes)
            throw new IOException($"File is larger than {_maxFileSizeBytes} bytes: {filePath}");

        using var stream = File.OpenRead(filePath);
        return Decode(stream);
    }

    private void Forget(LinkedListNode<Entry> node)
    {
        lock (_gate)
        {
            // A node that was already dropped belongs to no list.
            if (node.List is null)
                return;
            _order.Remove(node);
            _entries.Remove(node.Value.FilePath);
        }
    }
}
