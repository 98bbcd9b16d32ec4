/*
 * Tests start-up: the first group and member shown after opening, the help output of the real
 * program run as a separate process, and the error state when the source folder is missing.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Xunit;

namespace ImagePicker.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_ConfigFile_OpensOnFirstGroup()
    {
        using var workspace = new Workspace();
        workspace.Image("a/1.png");
        workspace.Image("b/1.png");

        var (window, model) = await workspace.OpenAsync();

        // "1 / 2" means the load is done; group a and its first member are then current.
        await Workspace.WaitUntil(() => model.GroupPositionText.Value == "1 / 2");
        Assert.Equal("a", model.GroupKeyText.Value);
        Assert.Equal("a/1.png", model.CurrentMemberPathText.Value);
        // The busy ring is hidden once the load is done.
        Assert.False(window.GetVisualDescendants().OfType<FAProgressRing>().Single().IsEffectivelyVisible);
    }

    [Fact]
    public async Task Start_HelpRequest_PrintsOptionsAndExits()
    {
        // The program itself, on a desktop that Xvfb provides, as a user starts it.
        using var process = Process.Start(new ProcessStartInfo("xvfb-run",
            ["-a", "dotnet", typeof(App).Assembly.Location, "--help"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Both streams are read at once while the test waits for exit, so neither pipe fills up
        // and blocks the process; they are joined because the help text may go to either.
        var token = TestContext.Current.CancellationToken;
        var output = Task.WhenAll(process.StandardOutput.ReadToEndAsync(token), process.StandardError.ReadToEndAsync(token));
        await process.WaitForExitAsync(token);

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("--config", string.Concat(await output));
    }

    [AvaloniaFact]
    public async Task Start_MissingSourceFolder_ShowsLoadErrorAndNoGroup()
    {
        using var workspace = new Workspace();

        // Points the config at a folder that does not exist, so the load fails, no group is shown
        // and the thumbnail list is empty.
        var (_, model) = await workspace.OpenAsync(sourcePath: workspace.InSource("missing"));

        await Workspace.WaitUntil(() => model.ErrorText.Value != "");
        Assert.StartsWith("Load に失敗しました", model.ErrorText.Value);
        Assert.Equal("0 / 0", model.GroupPositionText.Value);
        Assert.Empty(model.Thumbnails.Value);
    }
}
