/*
 * Tests loading, grouping, applying and undoing through MainWindowModel commands on a headless
 * window, and calls ImageGroupBuilder, GroupMover and LogicalStringComparer directly. Workspace
 * builds the files; its folder pattern takes the first path segment as the group key, so files
 * with no folder match nothing.
 */
using Avalonia.Headless.XUnit;
using ImagePicker.Internal;
using ImagePicker.Picking;
using Xunit;

namespace ImagePicker.Tests;

public class PickingTests
{
    [AvaloniaFact]
    public async Task Load_GroupsInNaturalOrder_LeavesOutPickedUnpickedAndUnmatched()
    {
        // loose.png has no folder, so it is the one excluded file; files under picked and
        // unpicked, and notes.txt, appear in no group and are not counted as excluded.
        using var workspace = new Workspace();
        workspace.Image("img10/a.png");
        workspace.Image("img2/a10.png");
        workspace.Image("img2/a9.jpg");
        workspace.Image("loose.png");
        workspace.Image("picked/img3/a.png");
        workspace.Image("unpicked/img4/a.png");
        File.WriteAllText(workspace.InSource("img2/notes.txt"), "");

        var (_, model) = await workspace.OpenAsync();

        // img2 sorts before img10, and a9.jpg before a10.png, by natural order of digit runs.
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");
        Assert.Equal("img2", model.GroupKeyText.Value);
        Assert.Equal(["img2/a9.jpg", "img2/a10.png"], model.Thumbnails.Value.Select(item => item.Member.RelativePath));
        Assert.Equal("Excluded: 1", model.ExcludedFileCountText.Value);
        model.NextGroupCommand.Execute();
        Assert.Equal("2 / 2", model.GroupPositionText.Value);
        Assert.Equal("img10", model.GroupKeyText.Value);

        // "(" is not a valid pattern, so the reload fails and sets the error text.
        model.GroupPattern.Value = "(";
        model.LoadCommand.Execute();
        await Workspace.WaitUntil(() => model.ErrorText.Value != "");
        Assert.StartsWith("Load に失敗しました", model.ErrorText.Value);
    }

    [AvaloniaFact]
    public async Task Apply_MovesPicksAndTheRest_MissingDestinationMovesNothing()
    {
        using var workspace = new Workspace();
        // After the load, NextMember makes a/2.png current and Toggle picks it; Apply moves it to
        // picked and a/1.png to unpicked, keeping relative paths, and leaves group b alone.
        workspace.Image("a/1.png");
        workspace.Image("a/2.png");
        workspace.Image("b/1.png");
        var (_, model) = await workspace.OpenAsync();
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");

        model.NextMemberCommand.Execute();
        model.ToggleCurrentSelectionCommand.Execute();
        model.ApplyCommand.Execute();

        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 1");
        Assert.Equal("b", model.GroupKeyText.Value);
        Assert.True(File.Exists(Path.Combine(workspace.Picked, "a/2.png")));
        Assert.True(File.Exists(Path.Combine(workspace.Unpicked, "a/1.png")));
        Assert.False(File.Exists(workspace.InSource("a/1.png")));

        // With the unpicked folder gone, the next apply fails, b/1.png stays in the source folder
        // and group b stays shown.
        Directory.Delete(workspace.Unpicked, recursive: true);
        model.ApplyCommand.Execute();

        await Workspace.WaitUntil(() => model.ErrorText.Value != "");
        Assert.StartsWith("確定に失敗しました", model.ErrorText.Value);
        Assert.True(File.Exists(workspace.InSource("b/1.png")));
        Assert.Equal("1 / 1", model.GroupPositionText.Value);
    }

    [AvaloniaFact]
    public async Task Undo_MovesBackAndRestoresPicks_OccupiedSourceFailsAndKeepsRecord()
    {
        using var workspace = new Workspace();
        workspace.Image("a/1.png");
        workspace.Image("a/2.png");
        var (_, model) = await workspace.OpenAsync();
        // Both files are in folder a, so there is one group; toggling picks a/1.png, the current
        // member, and the apply leaves no groups.
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 1");
        model.ToggleCurrentSelectionCommand.Execute();
        model.ApplyCommand.Execute();
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "0 / 0");

        // Writes a file at the source path undo must restore to, so undo fails and both moved
        // files stay where apply put them.
        string occupier = workspace.Broken("a/1.png");
        model.UndoCommand.Execute();

        await Workspace.WaitUntil(() => model.ErrorText.Value != "");
        Assert.StartsWith("取り消しに失敗しました", model.ErrorText.Value);
        Assert.True(File.Exists(Path.Combine(workspace.Picked, "a/1.png")));
        Assert.True(File.Exists(Path.Combine(workspace.Unpicked, "a/2.png")));

        // With the path free, undo succeeds, clears the error, returns both files and restores the
        // pick state: the first member picked, the second not.
        File.Delete(occupier);
        model.UndoCommand.Execute();

        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 1");
        Assert.Equal("", model.ErrorText.Value);
        Assert.True(File.Exists(workspace.InSource("a/1.png")));
        Assert.True(File.Exists(workspace.InSource("a/2.png")));
        Assert.Equal([true, false], model.Thumbnails.Value.Select(item => item.IsPicked.Value));
    }

    [Fact]
    public void Build_Limits_SkipOversizedGroupAndStopAtFileCap()
    {
        using var workspace = new Workspace();
        // Eleven undecodable files are enough, because grouping reads only paths.
        foreach (var (group, count) in new[] { ("g1", 4), ("g2", 3), ("g3", 3), ("g4", 1) })
            for (int i = 0; i < count; i++)
                workspace.Broken($"{group}/{i}.png");

        var result = ImageGroupBuilder.Build(new GroupingOptions(
            workspace.Source, Workspace.FolderPattern, MaxFileCount: 5, MaxGroupSize: 3, []));

        // g1 is over the group size; g3 passes the cap, so g4 is left out though it would fit.
        Assert.Equal(["g2"], result.Groups.Select(group => group.Key));
        // Trace with MaxFileCount 5 and MaxGroupSize 3: g1 (4) is skipped; g2 brings the total to
        // 3; g3 would make 6 > 5; g4 is dropped too, so 4 + 3 + 1 = 8 files are excluded.
        Assert.Equal(8, result.ExcludedFileCount);
    }

    [Fact]
    public void Apply_NameClash_TakesNextFreeName()
    {
        using var workspace = new Workspace();
        // The pick set is empty, so the member goes to unpicked, where a/1.png already exists; the
        // move takes 1_0.png instead.
        string source = workspace.Broken("a/1.png");
        workspace.Broken("unpicked/a/1.png");
        var group = new ImageGroup("a", [new GroupMember(source, "a/1.png")]);

        var record = GroupMover.Apply(group, new HashSet<string>(), workspace.Picked, workspace.Unpicked);

        Assert.Equal(Path.Combine(workspace.Unpicked, "a", "1_0.png"), record.Moves.Single().DestinationFilePath);
        Assert.True(File.Exists(record.Moves.Single().DestinationFilePath));
    }

    [Fact]
    public void Apply_FailedMove_RollsBackCompletedMoves()
    {
        using var workspace = new Workspace();
        // Neither member is picked, so both go to unpicked: the first move succeeds and the second
        // fails, and the first is moved back, leaving no unrestored paths.
        string first = workspace.Broken("a/1.png");
        string second = workspace.Broken("b/1.png");
        // A file where the folder for b/ has to go makes the second move fail.
        File.WriteAllText(Path.Combine(workspace.Unpicked, "b"), "");
        var group = new ImageGroup("x", [new GroupMember(first, "a/1.png"), new GroupMember(second, "b/1.png")]);

        var ex = Assert.Throws<PickingException>(() =>
            GroupMover.Apply(group, new HashSet<string>(), workspace.Picked, workspace.Unpicked));

        Assert.Empty(ex.UnrestoredFilePaths);
        Assert.True(File.Exists(first));
        Assert.True(File.Exists(second));
        Assert.False(File.Exists(Path.Combine(workspace.Unpicked, "a/1.png")));
    }

    [Fact]
    public void LogicalStringComparer_DigitsByValue_LettersWithoutCase()
    {
        // Traces: "img2" vs "img10" compares digit runs 2 and 10, and the shorter run is smaller;
        // "img010" vs "img9" trims to "10" and "9", so the longer is larger; "B2" vs "a10"
        // compares b with a ignoring case, so it is larger; "a" vs "A1" match ignoring case until
        // x ends, and 0 remaining characters against 1 gives a negative result.
        var comparer = LogicalStringComparer.Instance;

        Assert.True(comparer.Compare("img2", "img10") < 0);
        Assert.True(comparer.Compare("img010", "img9") > 0);
        Assert.True(comparer.Compare("B2", "a10") > 0);
        Assert.True(comparer.Compare("a", "A1") < 0);
    }
}
