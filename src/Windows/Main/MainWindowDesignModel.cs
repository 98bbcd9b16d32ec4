/*
 * Gives every property and command of the main window model fixed sample values, so the model
 * shows a populated state without reading any folders or files. Each property and command is
 * registered with one CompositeDisposable, and Dispose releases them all together.
 */
using System.Reactive.Disposables;
using ImagePicker.Shared;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace ImagePicker.Windows.Main;

public class MainWindowDesignModel : MainWindowModelBase, IDisposable
{
    /// <summary>
    /// Holds every property and command created in the constructor, so one Dispose call tears them
    /// all down.
    /// </summary>
    private readonly CompositeDisposable _disposable = [];

    public MainWindowDesignModel()
  	{
            IsWaiting = new ReactivePropertySlim<bool>(false)
                .AddTo(_disposable);

            SourcePath = new ReactivePropertySlim<string>("C:\\source")
                .AddTo(_disposable);

            PickedPath = new ReactivePropertySlim<string>("C:\\picked")
                .AddTo(_disposable);

            UnpickedPath = new ReactivePropertySlim<string>("C:\\unpicked")
                .AddTo(_disposable);

            // The sample pattern agrees with the other samples. Against "a/cat_001_v1.png" it
            // skips "a" at the slash and matches "cat_001", an underscore-digit run followed by
            // "_v". That is the value given to GroupKeyText.
            GroupPattern = new ReactivePropertySlim<string>(@"[^/]+_[0-9]+(?=_v)")
                .AddTo(_disposable);

            // The count limits are held as strings, so the AppConfig defaults are turned into text
            // with ToString.
            MaxFileCount = new ReactivePropertySlim<string>(AppConfig.DefaultMaxFileCount.ToString())
                .AddTo(_disposable);

            MaxGroupSize = new ReactivePropertySlim<string>(AppConfig.DefaultMaxGroupSize.ToString())
                .AddTo(_disposable);

            GroupPositionText = new ReactivePropertySlim<string>("3 / 120")
                .AddTo(_disposable);

            GroupKeyText = new ReactivePropertySlim<string>("cat_001")
                .AddTo(_disposable);

            CurrentMemberPathText = new ReactivePropertySlim<string>("a/cat_001_v1.png")
                .AddTo(_disposable);

            ExcludedFileCountText = new ReactivePropertySlim<string>("Excluded: 3")
                .AddTo(_disposable);

            ErrorText = new ReactivePropertySlim<string>(string.Empty)
                .AddTo(_disposable);

            PreviewImage = new ReactivePropertySlim<Avalonia.Media.Imaging.Bitmap?>(null)
                .AddTo(_disposable);

            PreviewFailed = new ReactivePropertySlim<bool>(false)
                .AddTo(_disposable);

            // Array.Empty supplies a shared zero-length list instead of null, so anything reading
            // Thumbnails sees an empty collection. SelectedThumbnail below starts null to match.
            Thumbnails = new ReactivePropertySlim<IReadOnlyList<ThumbnailItemModel>>(Array.Empty<ThumbnailItemModel>())
                .AddTo(_disposable);

            SelectedThumbnail = new ReactivePropertySlim<ThumbnailItemModel?>(null)
                .AddTo(_disposable);

            // None of these commands has a subscription here, so executing any of them does
            // nothing.
            LoadCommand = new ReactiveCommand()
                .AddTo(_disposable);

            ApplyCommand = new ReactiveCommand()
                .AddTo(_disposable);

            UndoCommand = new ReactiveCommand()
                .AddTo(_disposable);

            PreviousGroupCommand = new ReactiveCommand()
                .AddTo(_disposable);

            NextGroupCommand = new ReactiveCommand()
                .AddTo(_disposable);

            PreviousMemberCommand = new ReactiveCommand()
                .AddTo(_disposable);

            NextMemberCommand = new ReactiveCommand()
                .AddTo(_disposable);

            ToggleCurrentSelectionCommand = new ReactiveCommand()
                .AddTo(_disposable);
        }

    /// <summary>
    /// CompositeDisposable disposes each registered item; a second call is harmless because the
    /// composite is already disposed.
    /// </summary>
    public void Dispose()
    {
        _disposable.Dispose();
    }
}
