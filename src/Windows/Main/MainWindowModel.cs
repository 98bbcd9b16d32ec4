/*
 * Drives the main window of an image-sorting tool. The constructor builds the bound reactive
 * properties and commands from the saved config, then starts a first load. Load gets groups from
 * ImageGroupBuilder, Apply hands the shown group and its picked-path set to GroupMover and pushes
 * the returned record onto an undo stack, and Undo reverses the newest record. The shared state is
 * the full group list, the set of applied keys and one picked-path set per group key; the
 * navigable list is recomputed from the first two on every read, so group indices shift after each
 * apply or undo. DisplayGroup rebuilds the thumbnail items and DisplayMember loads the preview and
 * starts background prefetch, while a display epoch and a cancellation source keep stale async
 * results from overwriting newer ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ImagePicker.Internal;
using ImagePicker.Picking;
using ImagePicker.Shared;
using NeoSmart.AsyncLock;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace ImagePicker.Windows.Main;

/// <summary>
/// メインウィンドウの ViewModel。ロード/確定/取り消し/左右グループ移動 と、
/// 右側サムネイルリストのクリックによる個別表示対象変更を受け持つ。
/// </summary>
public class MainWindowModel : MainWindowModelBase, IAsyncDisposable
{
    /// <summary>
    /// サムネイル画像の長辺ピクセル数。
    /// </summary>
    private const int ThumbnailLongEdgePixels = 256;

    /// <summary>
    /// サムネイルキャッシュの最大保持数。
    /// </summary>
    private const int ThumbnailMaxCachedFileCount = 512;

    /// <summary>
    /// 左プレビュー画像のキャッシュ最大保持数。
    /// </summary>
    private const int PreviewMaxCachedFileCount = 100;

    /// <summary>
    /// 先読み対象の件数。
    /// </summary>
    private const int PreviewPrefetchCount = 32;

    /// <summary>
    /// プレビュー/サムネイルキャッシュに渡す最大バイト数。
    /// </summary>
    private const int MaxFileSizeBytes = 100 * 1024 * 1024;

    private readonly AppConfig _config;
    private readonly ConfigFilePath _configFilePath;
    /// <summary>
    /// Full-size images for the preview pane come from this cache; DisplayMember reads from it and
    /// PrefetchAsync warms it ahead of the current member.
    /// </summary>
    private readonly BitmapCache _bitmapCache = new(MaxFileSizeBytes, PreviewMaxCachedFileCount);
    /// <summary>
    /// Thumbnails for the right-hand list; PrefetchThumbnailAsync both fills and reads this cache.
    /// </summary>
    private readonly ThumbnailCache _thumbnailCache = new(MaxFileSizeBytes, ThumbnailMaxCachedFileCount, ThumbnailLongEdgePixels);
    /// <summary>
    /// Serializes Load, Apply and Undo, which each hold it across their awaits; the navigation and
    /// toggle commands never take it and rely only on the IsWaiting check.
    /// </summary>
    private readonly AsyncLock _asyncLock = new();
    /// <summary>
    /// Collects every reactive property, command and subscription made in the constructor so
    /// DisposeAsync can release them in one call.
    /// </summary>
    private readonly CompositeDisposable _disposable = new();

    /// <summary>
    /// 最新の Load で得られた全グループ。
    /// </summary>
    private IReadOnlyList<ImageGroup> _allGroups = [];

    /// <summary>
    /// 確定済みのグループキー。確定したグループは以降ナビゲーション対象にならない。
    /// </summary>
    private readonly HashSet<string> _appliedKeys = [];

    /// <summary>
    /// グループキー毎の選択済みファイルパスの作業集合。
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _selections = [];

    /// <summary>
    /// 直近までの確定操作の履歴（末尾が最新）。
    /// </summary>
    private readonly Stack<ApplyRecord> _applyHistory = [];

    /// <summary>
    /// ナビゲーション対象（未確定）のグループ一覧。
    /// </summary>
    private List<ImageGroup> Groups
    {
        get
        {
            // Rebuilt on every read, so each method takes one snapshot into a local and indexes
            // that; after an apply the applied group drops out and every later group moves down
            // one index.
            return _allGroups.Where(n => !_appliedKeys.Contains(n.Key)).ToList();
        }
    }

    /// <summary>
    /// 現在表示中のグループインデックス（<see cref="Groups"/> 基準）。
    /// </summary>
    private int _currentGroupIndex = -1;

    /// <summary>
    /// 現在個別表示しているサブアイテムインデックス。
    /// </summary>
    private int _currentMemberIndex = -1;

    /// <summary>
    /// 現在のグループに属するサムネイルアイテム。
    /// </summary>
    private List<ThumbnailItemModel> _currentItems = [];

    /// <summary>
    /// 除外されたファイル数の総数。
    /// </summary>
    private int _excludedFileCount = 0;

    /// <summary>
    /// 個別表示切り替えの世代番号。
    /// </summary>
    private int _memberDisplayEpoch = 0;

    /// <summary>
    /// コードからの <see cref="SelectedThumbnail"/> 変更時にクリック扱いの処理を抑止するためのフラグ。
    /// </summary>
    private bool _suppressSelectionChanged = false;
    /// <summary>
    /// Owns the running prefetch; RequestPrefetch cancels and replaces it on each member display,
    /// and DisposeAsync cancels it on shutdown.
    /// </summary>
    private CancellationTokenSource? _prefetchCts;

    /// <summary>
    /// Every property and command must exist before the Load call at the end, because Load reads
    /// the input properties and writes the display ones.
    /// </summary>
    public MainWindowModel(AppConfig config, ConfigFilePath configFilePath)
    {
        _config = config;
        _configFilePath = configFilePath;

        IsWaiting = new ReactivePropertySlim<bool>(false)
            .AddTo(_disposable);

        // Null config strings become empty so the text boxes never bind to null; the numeric
        // limits are shown as text and parsed back later by ParseIntOrDefault.
        SourcePath = new ReactivePropertySlim<string>(config.SourcePath ?? string.Empty)
            .AddTo(_disposable);
        PickedPath = new ReactivePropertySlim<string>(config.PickedPath ?? string.Empty)
            .AddTo(_disposable);
        UnpickedPath = new ReactivePropertySlim<string>(config.UnpickedPath ?? string.Empty)
            .AddTo(_disposable);
        GroupPattern = new ReactivePropertySlim<string>(config.GroupPattern ?? string.Empty)
            .AddTo(_disposable);
        MaxFileCount = new ReactivePropertySlim<string>(config.MaxFileCount.ToString())
            .AddTo(_disposable);
        MaxGroupSize = new ReactivePropertySlim<string>(config.MaxGroupSize.ToString())
            .AddTo(_disposable);

        GroupPositionText = new ReactivePropertySlim<string>("0 / 0")
            .AddTo(_disposable);
        GroupKeyText = new ReactivePropertySlim<string>(string.Empty)
            .AddTo(_disposable);
        CurrentMemberPathText = new ReactivePropertySlim<string>(string.Empty)
            .AddTo(_disposable);
        ExcludedFileCountText = new ReactivePropertySlim<string>("Excluded: 0")
            .AddTo(_disposable);
        ErrorText = new ReactivePropertySlim<string>(string.Empty)
            .AddTo(_disposable);

        PreviewImage = new ReactivePropertySlim<Bitmap?>(null)
            .AddTo(_disposable);
        PreviewFailed = new ReactivePropertySlim<bool>(false)
            .AddTo(_disposable);

        Thumbnails = new ReactivePropertySlim<IReadOnlyList<ThumbnailItemModel>>(Array.Empty<ThumbnailItemModel>())
            .AddTo(_disposable);
        // ReactivePropertySlim delivers its current value on subscribe, so the handler below runs
        // once with null right away, which OnThumbnailSelected ignores.
        SelectedThumbnail = new ReactivePropertySlim<ThumbnailItemModel?>(null)
            .AddTo(_disposable);
        // リストでのクリック（プログラムによる選択変更以外）で表示対象を切り替える。
        SelectedThumbnail.Subscribe(item => OnThumbnailSelected(item))
            .AddTo(_disposable);

        // Each command only forwards to a private handler, and each handler does its own IsWaiting
        // check, so the commands carry no execute condition themselves.
        LoadCommand = new ReactiveCommand()
            .AddTo(_disposable);
        LoadCommand
            .Subscribe(() => Load())
            .AddTo(_disposable);

        ApplyCommand = new ReactiveCommand()
            .AddTo(_disposable);
        ApplyCommand
            .Subscribe(() => Apply())
            .AddTo(_disposable);

        UndoCommand = new ReactiveCommand()
            .AddTo(_disposable);
        UndoCommand
            .Subscribe(() => Undo())
            .AddTo(_disposable);

        PreviousGroupCommand = new ReactiveCommand()
            .AddTo(_disposable);
        PreviousGroupCommand
            .Subscribe(() => PreviousGroup())
            .AddTo(_disposable);

        NextGroupCommand = new ReactiveCommand()
            .AddTo(_disposable);
        NextGroupCommand
            .Subscribe(() => NextGroup())
            .AddTo(_disposable);

        PreviousMemberCommand = new ReactiveCommand()
            .AddTo(_disposable);
        PreviousMemberCommand
            .Subscribe(() => PreviousMember())
            .AddTo(_disposable);

        NextMemberCommand = new ReactiveCommand()
            .AddTo(_disposable);
        NextMemberCommand
            .Subscribe(() => NextMember())
            .AddTo(_disposable);

        ToggleCurrentSelectionCommand = new ReactiveCommand()
            .AddTo(_disposable);
        ToggleCurrentSelectionCommand
            .Subscribe(() => ToggleCurrentSelection())
            .AddTo(_disposable);

        // Load is async void, so the constructor returns once Load reaches its first incomplete
        // await and the window may appear before grouping finishes.
        Load();
    }

    /// <summary>
    /// DisposeThumbnails reads Thumbnails.Value, so it runs before _disposable releases that
    /// property; the config is saved first, while the input values are still readable.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await SaveConfigAsync();
        _prefetchCts?.Cancel();
        DisposeThumbnails();
        _disposable.Dispose();
    }

    // ---------- Commands -----------------

    /// <summary>
    /// 入力フォルダのファイルを列挙し、グループ化して先頭グループを表示する。
    /// 確定状態と作業集合は破棄し、picked/unpicked 配下の既存ファイルは未処理グループとして再表示する。
    /// </summary>
    private async void Load()
    {
        // A Load, Apply or Undo arriving while another one runs is dropped, not queued; the lock
        // still serializes any calls that pass this check together.
        if (IsWaiting.Value)
        {
            return;
        }

        using (await _asyncLock.LockAsync())
        {
            try
            {
                // IsWaiting blocks every command while set, and the finally clears it on the early
                // returns below as well.
                IsWaiting.Value = true;
                ErrorText.Value = string.Empty;

                // ロード開始時点の入力値を設定へ保存する。
                await SaveConfigAsync();

                string sourcePath = SourcePath.Value;
                string pickedPath = PickedPath.Value;
                string unpickedPath = UnpickedPath.Value;
                string groupPattern = GroupPattern.Value;
                // Blank, non-numeric, zero or negative entries fall back to the AppConfig
                // defaults, so the builder always gets a limit of at least 1.
                int maxFileCount = ParseIntOrDefault(MaxFileCount.Value, AppConfig.DefaultMaxFileCount);
                int maxGroupSize = ParseIntOrDefault(MaxGroupSize.Value, AppConfig.DefaultMaxGroupSize);

                var excludedDirectoryPaths = new List<string>();
                // A blank picked or unpicked path is left out of the excluded list instead of being
                // passed along as an empty directory.
                if (!string.IsNullOrWhiteSpace(pickedPath))
                {
                    excludedDirectoryPaths.Add(pickedPath);
                }
                if (!string.IsNullOrWhiteSpace(unpickedPath))
                {
                    excludedDirectoryPaths.Add(unpickedPath);
                }

                GroupingResult result;
                try
                {
                    result = ImageGroupBuilder.Build(
                        new GroupingOptions(
                            SourcePath: sourcePath,
                            GroupPattern: groupPattern,
                            MaxFileCount: maxFileCount,
                            MaxGroupSize: maxGroupSize,
                            ExcludedDirectoryPaths: excludedDirectoryPaths));
                }
                catch (Exception ex) when (ex is DirectoryNotFoundException or ArgumentException)
                {
                    // Only missing-directory and argument errors are reported here; the previously
                    // loaded groups and their display stay as they were.
                    ErrorText.Value = $"Load に失敗しました: {ex.Message}";
                    return;
                }

                // A successful load resets apply state and undo history and gives every group key
                // a fresh empty picked set, so no file starts out picked.
                _allGroups = result.Groups;
                _excludedFileCount = result.ExcludedFileCount;
                _appliedKeys.Clear();
                _applyHistory.Clear();
                _selections.Clear();
                foreach (ImageGroup group in _allGroups)
                {
                    _selections[group.Key] = new HashSet<string>();
                }

                // An empty result is handled by DisplayGroup, which shows the empty state instead
                // of index 0.
                DisplayGroup(0);
            }
            finally
            {
                IsWaiting.Value = false;
            }
        }
    }

    /// <summary>
    /// 表示中グループの現在の作業集合に従ってファイルを確定する。
    /// 確定後のグループは以降ナビゲーション対象にならない。
    /// </summary>
    private async void Apply()
    {
        if (IsWaiting.Value)
        {
            return;
        }

        using (await _asyncLock.LockAsync())
        {
            try
            {
                IsWaiting.Value = true;
                ErrorText.Value = string.Empty;

                // Nothing to apply when no group is shown, for example after a load that found no
                // groups.
                List<ImageGroup> groups = Groups;
                if (_currentGroupIndex < 0 || _currentGroupIndex >= groups.Count)
                {
                    return;
                }

                ImageGroup group = groups[_currentGroupIndex];
                HashSet<string> pickedSet = _selections[group.Key];
                ApplyRecord record;
                try
                {
                    // The same set instance that the thumbnail subscriptions edit is passed here,
                    // so GroupMover receives the check marks as they stand at this moment,
                    // together with both target folders.
                    record = GroupMover.Apply(group, pickedSet, PickedPath.Value, UnpickedPath.Value);
                }
                catch (PickingException ex)
                {
                    // On failure the group is neither recorded nor marked applied, so it stays
                    // navigable and can be applied again.
                    ErrorText.Value = FormatPickingError("確定に失敗しました", ex);
                    return;
                }

                // History and applied keys change only after GroupMover has succeeded.
                _applyHistory.Push(record);
                _appliedKeys.Add(group.Key);

                // The applied group has now left Groups, so the same index shows the group that
                // followed it; on the last group the clamp in DisplayGroup steps back, e.g. index
                // 2 of 3 becomes index 1 of 2.
                DisplayGroup(_currentGroupIndex);
            }
            finally
            {
                IsWaiting.Value = false;
            }
        }
    }

    /// <summary>
    /// 直近の確定を 1 段階取り消し、グループ状態を確定前の作業集合へ戻す。
    /// </summary>
    private async void Undo()
    {
        if (IsWaiting.Value)
        {
            return;
        }

        using (await _asyncLock.LockAsync())
        {
            try
            {
                IsWaiting.Value = true;
                ErrorText.Value = string.Empty;

                // With an empty history Undo does nothing beyond having cleared the error text.
                if (_applyHistory.Count == 0)
                {
                    return;
                }

                ApplyRecord record = _applyHistory.Pop();
                try
                {
                    GroupMover.Undo(record);
                }
                catch (PickingException ex)
                {
                    // 取り消しに失敗したレコードは履歴へ戻す。
                    _applyHistory.Push(record);
                    ErrorText.Value = FormatPickingError("取り消しに失敗しました", ex);
                    return;
                }

                // The group becomes navigable again and gets a new picked set built from the
                // record, restoring the check marks from apply time; DisplayGroup then captures
                // this new set instance.
                _appliedKeys.Remove(record.Group.Key);
                _selections[record.Group.Key] = new HashSet<string>(record.PickedFilePaths);

                // The restored group is looked up in the recomputed list; if it is not found
                // there, the current index is shown again instead.
                int groupIndex = Groups.IndexOf(record.Group);
                DisplayGroup(groupIndex < 0 ? _currentGroupIndex : groupIndex);
            }
            finally
            {
                IsWaiting.Value = false;
            }
        }
    }

    /// <summary>
    /// 前グループへ移動する。先頭グループでは何もしない。
    /// </summary>
    private void PreviousGroup()
    {
        if (IsWaiting.Value)
        {
            return;
        }

        // Also covers -1, when no group is shown.
        if (_currentGroupIndex <= 0)
        {
            return;
        }

        DisplayGroup(_currentGroupIndex - 1);
    }

    /// <summary>
    /// 次グループへ移動する。末尾グループ（未表示の場合を含む）では何もしない。
    /// </summary>
    private void NextGroup()
    {
        if (IsWaiting.Value)
        {
            return;
        }

        List<ImageGroup> groups = Groups;
        // With 5 groups, indices 0 to 3 can advance and index 4 stops; -1 means nothing is shown.
        if (_currentGroupIndex < 0 || _currentGroupIndex >= groups.Count - 1)
        {
            return;
        }

        DisplayGroup(_currentGroupIndex + 1);
    }

    /// <summary>
    /// 前のサブアイテムを個別表示する。
    /// </summary>
    private void PreviousMember()
    {
        if (IsWaiting.Value)
        {
            return;
        }
        if (_currentMemberIndex <= 0)
        {
            return;
        }
        DisplayMember(_currentMemberIndex - 1);
    }

    /// <summary>
    /// 次のサブアイテムを個別表示する。
    /// </summary>
    private void NextMember()
    {
        if (IsWaiting.Value)
        {
            return;
        }
        // Stops at the last member and when nothing is displayed (-1).
        if (_currentMemberIndex < 0 || _currentMemberIndex >= _currentItems.Count - 1)
        {
            return;
        }
        DisplayMember(_currentMemberIndex + 1);
    }

    /// <summary>
    /// 現在個別表示中のアイテムの Picked/Unpicked をトグルする。
    /// </summary>
    private void ToggleCurrentSelection()
    {
        if (IsWaiting.Value)
        {
            return;
        }
        if (_currentMemberIndex < 0 || _currentMemberIndex >= _currentItems.Count)
        {
            return;
        }
        ThumbnailItemModel item = _currentItems[_currentMemberIndex];
        // Flipping IsPicked fires the subscription made in DisplayGroup, which adds or removes
        // this file path in the group's picked set.
        item.IsPicked.Value = !item.IsPicked.Value;
    }

    /// <summary>
    /// 右側リストの <c>SelectedThumbnail</c> 変更時の処理。
    /// 表示対象の切り替えに相当する。
    /// </summary>
    /// <param name="item">新しく選択されたアイテム。</param>
    private void OnThumbnailSelected(ThumbnailItemModel? item)
    {
        if (_suppressSelectionChanged)
        {
            return;
        }
        if (item is null)
        {
            return;
        }

        // An item not in _currentItems gives -1 and is ignored; selecting the member already shown
        // does not reload its preview.
        int clickedIndex = _currentItems.IndexOf(item);
        if (clickedIndex < 0 || clickedIndex == _currentMemberIndex)
        {
            return;
        }

        DisplayMember(clickedIndex);
    }

    /// <summary>
    /// <see cref="SelectedThumbnail"/> をコードから変更するための安全な境界。
    /// クリック変化扱いの処理（<see cref="OnThumbnailSelected"/>）は起動しない。
    /// </summary>
    /// <param name="item">選択状態にするアイテム。</param>
    private void SetSelectedThumbnail(ThumbnailItemModel? item)
    {
        // DisplayMember selects the shown item itself, and without this flag that change would run
        // OnThumbnailSelected as if it were a click; the finally clears the flag even if a
        // subscriber throws.
        _suppressSelectionChanged = true;
        try
        {
            SelectedThumbnail.Value = item;
        }
        finally
        {
            _suppressSelectionChanged = false;
        }
    }

    /// <summary>
    /// 指定インデックスのグループを表示する。
    /// 以前のサムネイルアイテムを解放してサムネイルリストを作り直し、
    /// 個別表示を最初のサブアイテムへ切り替える。
    /// </summary>
    /// <param name="index">表示するグループのインデックス（未確定グループ基準）。</param>
    private void DisplayGroup(int index)
    {
        // The index argument is relative to this snapshot.
        List<ImageGroup> groups = Groups;

        // 切り替え前に表示中のサムネイルアイテムを解放する。
        DisposeThumbnails();

        // No navigable groups remain, e.g. all were applied or none were found.
        if (groups.Count == 0)
        {
            _currentGroupIndex = -1;
            GroupPositionText.Value = "0 / 0";
            GroupKeyText.Value = string.Empty;
            _currentItems = [];
            Thumbnails.Value = _currentItems;
            UpdateExcludedFileCountText();
            // With the item list now empty, DisplayMember clears the preview, the path text and
            // the selection whatever index it gets.
            DisplayMember(-1);
            return;
        }

        // Out-of-range indices are clamped, e.g. 7 with 3 groups shows index 2.
        _currentGroupIndex = Math.Clamp(index, 0, groups.Count - 1);
        ImageGroup group = groups[_currentGroupIndex];
        // Each item's subscription below captures this set instance, so toggles write straight
        // into _selections for this group.
        HashSet<string> picked = _selections[group.Key];

        var items = new List<ThumbnailItemModel>(group.Members.Count);
        foreach (GroupMember member in group.Members)
        {
            // The initial check state comes from the set, so returning to a group shows its
            // earlier picks.
            var item = new ThumbnailItemModel(member, picked.Contains(member.FilePath));
            // UI 操作を作業集合へ同期する（初期値は除く）。
            item.AttachSubscription(item.IsPicked
                .Skip(1)
                .Subscribe(v =>
                {
                    if (v)
                    {
                        picked.Add(member.FilePath);
                    }
                    else
                    {
                        picked.Remove(member.FilePath);
                    }
                }));
            items.Add(item);
        }

        // Items start without images; PrefetchThumbnailAsync fills each Thumbnail later if the
        // item is still in _currentItems.
        _currentItems = items;
        Thumbnails.Value = _currentItems;

        // Position is shown one-based, e.g. index 0 of 4 groups reads "1 / 4".
        GroupPositionText.Value = $"{_currentGroupIndex + 1} / {groups.Count}";
        GroupKeyText.Value = group.Key;
        UpdateExcludedFileCountText();

        // 個別表示を最初のサブアイテムに切り替え
        DisplayMember(0);
    }

    /// <summary>
    /// 指定インデックスのサブアイテムをプレビューに個別表示する。
    /// 画像の読み込みは非同期で行い、古い切り替え要求の結果では上書きしない。
    /// </summary>
    /// <param name="index">表示するサブアイテムのインデックス（現在グループ内）。</param>
    private async void DisplayMember(int index)
    {
        // The list is read once, so the method works on the items of the group that is current
        // when it is called.
        List<ThumbnailItemModel> items = _currentItems;
        if (items.Count == 0)
        {
            _currentMemberIndex = -1;
            // A load still pending for an earlier member must not set the preview after this.
            _memberDisplayEpoch++;
            CurrentMemberPathText.Value = string.Empty;
            PreviewImage.Value = null;
            PreviewFailed.Value = false;
            SetSelectedThumbnail(null);
            return;
        }

        // Clamping lets DisplayGroup pass 0 without checking the count and keeps the index inside
        // the list.
        _currentMemberIndex = Math.Clamp(index, 0, items.Count - 1);
        ThumbnailItemModel item = items[_currentMemberIndex];

        SetSelectedThumbnail(item);

        CurrentMemberPathText.Value = item.Member.RelativePath;
        PreviewFailed.Value = false;
        // Prefetch starts before the preview await, so it cancels any older prefetch and warms
        // this member and those after it while this one loads.
        RequestPrefetch();

        // Each call takes a new epoch, and after the await the result is used only if no later
        // call has taken another. Example: member 3 gets epoch 7, a click on member 4 gets epoch
        // 8, and when member 3's bitmap arrives 7 != 8, so it is dropped.
        int epoch = ++_memberDisplayEpoch;
        try
        {
            Bitmap bitmap = await _bitmapCache.GetImageAsync(item.Member.FilePath);

            if (epoch != _memberDisplayEpoch)
            {
                return;
            }

            PreviewImage.Value = bitmap;
        }
        catch (Exception)
        {
            // A failure of a superseded request is ignored too, so it cannot mark the newer
            // member's preview as failed.
            if (epoch != _memberDisplayEpoch)
            {
                return;
            }

            PreviewImage.Value = null;
            PreviewFailed.Value = true;
        }
    }
    /// <summary>
    /// Runs on every member display, so only the newest prefetch keeps a live token: the old source
    /// is cancelled and a new one takes its place. The returned task is discarded; PrefetchAsync
    /// absorbs cancellation itself.
    /// </summary>
    private void RequestPrefetch()
    {
        // 新しい要求で古い先読みをキャンセル
        _prefetchCts?.Cancel();
        _prefetchCts = new CancellationTokenSource();

        _ = PrefetchAsync(_prefetchCts.Token);

    }
    private async Task PrefetchAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The group snapshot and current index are read at the start; a later display cancels
            // this run instead of updating it.
            List<ImageGroup> groups = Groups;

            if (_currentGroupIndex < 0 || _currentGroupIndex >= groups.Count)
            {
                return;
            }

            ImageGroup currentGroup = groups[_currentGroupIndex];

            // 現在グループの Thumbnail
            foreach (GroupMember member in currentGroup.Members)
            {
                // Members are awaited one at a time, so the current group's thumbnails are fetched
                // before the next group's.
                await PrefetchThumbnailAsync(member, cancellationToken);
            }

            // 次グループの Thumbnail
            if (_currentGroupIndex + 1 < groups.Count)
            {
                // These usually only land in the cache, since PrefetchThumbnailAsync updates an
                // item only when its path is found in _currentItems.
                foreach (GroupMember nextMember in groups[_currentGroupIndex + 1].Members)
                {
                    await PrefetchThumbnailAsync(nextMember, cancellationToken);
                }
            }

            // 現在地以降の PreviewImage 先読み
            IEnumerable<GroupMember> previewTargets = currentGroup.Members
                    .Skip(Math.Max(_currentMemberIndex, 0))
                    .Take(PreviewPrefetchCount);

            // Previews cover up to PreviewPrefetchCount members starting at the shown one, e.g.
            // member 5 in a group of 50 gives members 5 to 36; Math.Max turns an index of -1 into
            // 0.
            foreach (GroupMember target in previewTargets)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Cancellation is rethrown to end the loop, while any other preview error is
                    // dropped so one bad file does not stop the rest.
                    await _bitmapCache.TryPrefetchAsync(target.FilePath, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception)
                {
                    // 先読み失敗は表示には出さない
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// 指定アイテムのサムネイル画像を先読みし、取得できたら該当アイテムの <see cref="ThumbnailItemModel.Thumbnail"/> を更新する。
    /// 失敗時は該当アイテムを失敗状態にする。
    /// </summary>
    /// <param name="member">対象のグループメンバー。</param>
    /// <param name="cancellationToken">キャンセルトークン。</param>
    private async Task PrefetchThumbnailAsync(GroupMember member, CancellationToken cancellationToken)
    {
        // 先読み開始前にキャンセルを確認する。
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // キャッシュへ先読みする。
            await _thumbnailCache.TryPrefetchAsync(member.FilePath, cancellationToken);

            // The item is looked up after the await, so it is matched against whatever group is
            // shown by then; a thumbnail for a group that was left only stays in the cache.
            ThumbnailItemModel? item = _currentItems
                .FirstOrDefault(n => n.Member.FilePath == member.FilePath);
            if (item is not null)
            {
                // Read back from the cache the prefetch just filled and assigned to the item,
                // which makes it appear in the list.
                Bitmap thumbnail = await _thumbnailCache.GetImageAsync(member.FilePath, cancellationToken);
                item.Thumbnail.Value = thumbnail;
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so PrefetchAsync stops working through the remaining members.
            throw;
        }
        catch (Exception)
        {
            // 先読み失敗は該当アイテムのみ失敗状態にして継続する。
            ThumbnailItemModel? item = _currentItems
                .FirstOrDefault(n => n.Member.FilePath == member.FilePath);

            if (item is not null)
            {
                item.IsFailed.Value = true;
            }
        }

    }

    /// <summary>
    /// 現在保持している全サムネイルアイテムを解放する。
    /// </summary>
    private void DisposeThumbnails()
    {
        // Disposes the items of the list still bound to Thumbnails; DisplayGroup replaces that
        // list right after, and DisposeAsync calls this once at shutdown.
        foreach (ThumbnailItemModel item in Thumbnails.Value)
        {
            item.Dispose();
        }
    }

    /// <summary>
    /// 除外ファイル件数の表示を更新する。
    /// </summary>
    private void UpdateExcludedFileCountText()
    {
        ExcludedFileCountText.Value = $"Excluded: {_excludedFileCount}";
    }

    /// <summary>
    /// 現在の入力値を設定メンバーへ反映し、設定ファイルへ保存する。
    /// </summary>
    private async Task SaveConfigAsync()
    {
        // Numeric fields are stored after parsing, so invalid text is saved as the default and not
        // as typed.
        _config.SourcePath = SourcePath.Value;
        _config.PickedPath = PickedPath.Value;
        _config.UnpickedPath = UnpickedPath.Value;
        _config.GroupPattern = GroupPattern.Value;
        _config.MaxFileCount = ParseIntOrDefault(MaxFileCount.Value, AppConfig.DefaultMaxFileCount);
        _config.MaxGroupSize = ParseIntOrDefault(MaxGroupSize.Value, AppConfig.DefaultMaxGroupSize);

        try
        {
            await _config.SaveAsync(_configFilePath.Value);
        }
        catch (Exception)
        {
            // 設定はベストエフォート。保存失敗は処理続行を妨げない。
        }
    }

    /// <summary>
    /// 文字列が正の整数として解釈できれば数値、そうでなければ既定値を返す。
    /// </summary>
    private static int ParseIntOrDefault(string text, int defaultValue)
    {
        // Only values of 1 or more are accepted: "12" gives 12, while "0", "-3", "" or "1.5" give
        // defaultValue.
        return (int.TryParse(text, out int value) && value >= 1)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// 確定・取り消しの失敗時に表示するメッセージを組み立てる。
    /// 元に戻せなかったファイルがある場合はその旨も付記する。
    /// </summary>
    private static string FormatPickingError(string prefix, PickingException ex)
    {
        // Without unrestored files the result is just prefix and message; with paths a and b it
        // also lists "a, b" in parentheses.
        if (ex.UnrestoredFilePaths.Count == 0)
        {
            return $"{prefix}: {ex.Message}";
        }

        return $"{prefix}: {ex.Message} (元に戻せなかったファイル: {string.Join(", ", ex.UnrestoredFilePaths)})";
    }
}
