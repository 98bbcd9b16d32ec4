/*
 * Declares the main window model as reactive properties and parameterless commands. All of them
 * are required and init-only, so each must be supplied when an instance is created, and the
 * property objects can't be replaced afterwards, though their values can change. Paths, the group
 * pattern and the two count limits are plain strings. The rest carry display text, the preview
 * bitmap with its failure flag, and the thumbnail list with its selection.
 */
using Avalonia.Media.Imaging;
using Reactive.Bindings;

namespace ImagePicker.Windows.Main;

public class MainWindowModelBase
{
    public required ReactivePropertySlim<bool> IsWaiting { get; init; }

    public required ReactivePropertySlim<string> SourcePath { get; init; }

    public required ReactivePropertySlim<string> PickedPath { get; init; }

    public required ReactivePropertySlim<string> UnpickedPath { get; init; }

    public required ReactivePropertySlim<string> GroupPattern { get; init; }

    /// <summary>
    /// Held as text rather than a number; whoever reads it must turn it into a count.
    /// </summary>
    public required ReactivePropertySlim<string> MaxFileCount { get; init; }

    public required ReactivePropertySlim<string> MaxGroupSize { get; init; }

    public required ReactivePropertySlim<string> GroupPositionText { get; init; }

    public required ReactivePropertySlim<string> GroupKeyText { get; init; }

    public required ReactivePropertySlim<string> CurrentMemberPathText { get; init; }

    public required ReactivePropertySlim<string> ExcludedFileCountText { get; init; }

    public required ReactivePropertySlim<string> ErrorText { get; init; }

    public required ReactivePropertySlim<Bitmap?> PreviewImage { get; init; }
    
    public required ReactivePropertySlim<bool> PreviewFailed { get; init; }

    public required ReactivePropertySlim<IReadOnlyList<ThumbnailItemModel>> Thumbnails { get; init; }

    /// <summary>
    /// Nullable because nothing may be selected, for example when Thumbnails is empty.
    /// </summary>
    public required ReactivePropertySlim<ThumbnailItemModel?> SelectedThumbnail { get; init; }

    public required ReactiveCommand LoadCommand { get; init; }

    public required ReactiveCommand ApplyCommand { get; init; }

    public required ReactiveCommand UndoCommand { get; init; }

    public required ReactiveCommand PreviousGroupCommand { get; init; }

    public required ReactiveCommand NextGroupCommand { get; init; }

    public required ReactiveCommand PreviousMemberCommand { get; init; }

    public required ReactiveCommand NextMemberCommand { get; init; }

    public required ReactiveCommand ToggleCurrentSelectionCommand { get; init; }
}
