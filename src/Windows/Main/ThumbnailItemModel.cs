/*
 * Per-thumbnail view state for a group member: its bitmap, its pick flag and a load-failure flag.
 * It also holds the disposables and the cancellation tied to loading the thumbnail.
 */
using System;
using System.Threading;
using ImagePicker.Picking;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;

namespace ImagePicker.Windows.Main;

public sealed class ThumbnailItemModel : IDisposable
{
    public GroupMember Member { get; }
    public ReactivePropertySlim<Bitmap?> Thumbnail { get; }
    public ReactivePropertySlim<bool> IsPicked { get; }
    public ReactivePropertySlim<bool> IsFailed { get; }

    /// <summary>
    /// Owns the reactive properties and any subscriptions attached later, and releases them
    /// together.
    /// </summary>
    private readonly CompositeDisposable _disposable = new();

    internal CancellationTokenSource LoadCancellationTokenSource { get; } = new();
    
    public ThumbnailItemModel(GroupMember member, bool isPicked)
    {
        Member = member;
        Thumbnail = new ReactivePropertySlim<Bitmap?>().AddTo(_disposable);
        IsPicked = new ReactivePropertySlim<bool>(isPicked).AddTo(_disposable);
        IsFailed = new ReactivePropertySlim<bool>().AddTo(_disposable);
    }

    internal void AttachSubscription(IDisposable subscription)
    {
        _disposable.Add(subscription);
    }
    
    public void Dispose()
    {
        // Cancelling first signals any load using this token to stop before the properties it
        // would write to are disposed.
        LoadCancellationTokenSource.Cancel();
        LoadCancellationTokenSource.Dispose();
        _disposable.Dispose();
    }
}
