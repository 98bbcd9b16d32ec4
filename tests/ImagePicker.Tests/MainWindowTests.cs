/*
 * Headless UI tests that drive a shown MainWindow through key presses, its settings tab and its
 * thumbnail list, then check the bound MainWindowModel's texts, picks and the files on disk. Each
 * test builds a Workspace, opens the window through it and polls with Workspace.WaitUntil wherever
 * the model finishes work asynchronously.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ImagePicker.Shared;
using Xunit;

namespace ImagePicker.Tests;

public class MainWindowTests
{
    /// <summary>
    /// Sends the key with no physical key or key symbol, so only the key and its modifiers reach
    /// the window.
    /// </summary>
    private static void Press(Window window, Key key, RawInputModifiers modifiers = RawInputModifiers.None)
        => window.KeyPress(key, modifiers, PhysicalKey.None, null);

    [AvaloniaFact]
    public async Task Keys_DriveGroupsMembersPickApplyAndUndo_NotWhileTextBoxFocused()
    {
        using var workspace = new Workspace();
        workspace.Image("a/1.png");
        workspace.Image("a/2.png");
        workspace.Image("b/1.png");
        var (window, model) = await workspace.OpenAsync();
        // Images in folders a and b make two groups under the folder pattern; "1 / 2" means the
        // first load has finished.
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");

        // Down and J go to the next group, Up and K go back; each press is checked at once,
        // without waiting.
        foreach (var (key, position) in new[] { (Key.Down, "2 / 2"), (Key.Up, "1 / 2"), (Key.J, "2 / 2"), (Key.K, "1 / 2") })
        {
            Press(window, key);
            Assert.Equal(position, model.GroupPositionText.Value);
        }
        // Right and L step to the next member of group a, Left and H step back.
        foreach (var (key, path) in new[] { (Key.Right, "a/2.png"), (Key.Left, "a/1.png"), (Key.L, "a/2.png"), (Key.H, "a/1.png") })
        {
            Press(window, key);
            Assert.Equal(path, model.CurrentMemberPathText.Value);
        }

        // Space picks the current member, the first thumbnail; Enter applies, so group a leaves
        // the list, only b remains and the picked file lands under the picked folder.
        Press(window, Key.Space);
        Assert.True(model.Thumbnails.Value[0].IsPicked.Value);
        Press(window, Key.Enter);
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 1");
        Assert.True(File.Exists(Path.Combine(workspace.Picked, "a/1.png")));

        // U undoes the apply and brings group a back; applying again gives Ctrl+Z a record to
        // undo, so both undo keys are exercised.
        Press(window, Key.U);
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");
        Press(window, Key.Enter);
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 1");
        Press(window, Key.Z, RawInputModifiers.Control);
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");
        Assert.True(File.Exists(workspace.InSource("a/1.png")));

        // Tab 1 holds text boxes; once one has focus, J must not change the group, so the position
        // stays "1 / 2".
        window.FindControl<TabControl>("MainTabControl")!.SelectedIndex = 1;
        await Workspace.WaitUntil(() => window.GetVisualDescendants().OfType<TextBox>().Any());
        window.GetVisualDescendants().OfType<TextBox>().First().Focus();
        Press(window, Key.J);
        Assert.Equal("1 / 2", model.GroupPositionText.Value);
    }

    [AvaloniaFact]
    public async Task Settings_TextBoxWritesModel_CloseWritesConfigFile()
    {
        using var workspace = new Workspace();
        var (window, model) = await workspace.OpenAsync();
        window.FindControl<TabControl>("MainTabControl")!.SelectedIndex = 1;
        // The settings tab shows six text boxes once it is built; the wait lasts until they all
        // exist.
        await Workspace.WaitUntil(() => window.GetVisualDescendants().OfType<TextBox>().Count() == 6);

        // The last text box is bound to MaxGroupSize; setting its text updates the model at once.
        var maxGroupSize = window.GetVisualDescendants().OfType<TextBox>().Last();
        maxGroupSize.Text = "7";
        Assert.Equal("7", model.MaxGroupSize.Value);

        window.Close();

        // Polled, because the config file is written after Close returns.
        await Workspace.WaitUntil(() => File.ReadAllText(workspace.ConfigPath).Contains("\"MaxGroupSize\": 7"));
        var config = await AppConfig.LoadAsync(workspace.ConfigPath);
        Assert.Equal(7, config!.MaxGroupSize);
        // The source path from the opened config must survive the round trip through the file.
        Assert.Equal(workspace.Source, config.SourcePath);
    }

    [AvaloniaFact]
    public async Task ThumbnailList_SelectionShowsMember_CheckBoxTogglesPick()
    {
        using var workspace = new Workspace();
        workspace.Image("a/1.png");
        workspace.Image("a/2.png");
        var (window, model) = await workspace.OpenAsync();
        var list = window.GetVisualDescendants().OfType<ListBox>().Single();
        // Waits until the second item's container exists, since the list realizes its items after
        // the load.
        await Workspace.WaitUntil(() => list.ContainerFromIndex(1) is not null);

        list.SelectedIndex = 1;
        Assert.Equal("a/2.png", model.CurrentMemberPathText.Value);

        // Checking the first item's check box picks only that item.
        list.ContainerFromIndex(0)!.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        Assert.True(model.Thumbnails.Value[0].IsPicked.Value);
        Assert.False(model.Thumbnails.Value[1].IsPicked.Value);
    }
}
