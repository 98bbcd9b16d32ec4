using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ImagePicker;
using ImagePicker.Shared;
using ImagePicker.Tests;
using ImagePicker.Windows.Main;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace ImagePicker.Tests;

public static class TestAppBuilder
{
    // Skia with real drawing, so Bitmaps decode as they do in the program.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// A temporary source folder with the picked and unpicked folders inside it, as a user may keep
/// them, and a config file that points at them.
/// </summary>
public sealed class Workspace : IDisposable
{
    public const string FolderPattern = "^[^/]+(?=/)";

    public string Root { get; } = Directory.CreateTempSubdirectory("imagepicker-").FullName;
    public string Source => Path.Combine(Root, "source");
    public string Picked => Path.Combine(Source, "picked");
    public string Unpicked => Path.Combine(Source, "unpicked");
    public string ConfigPath => Path.Combine(Root, "config.json");

    public Workspace()
    {
        Directory.CreateDirectory(Picked);
        Directory.CreateDirectory(Unpicked);
    }

    /// <summary>
    /// Writes a PNG of the given pixel size under the source folder.
    /// </summary>
    public string Image(string relativePath, int width = 40, int height = 30)
    {
        string path = Prepare(relativePath);
        using var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        bitmap.Save(path, PngBitmapEncoderOptions.Default);
        return path;
    }

    /// <summary>
    /// Writes a file that has an image's name but can't be decoded.
    /// </summary>
    public string Broken(string relativePath)
    {
        string path = Prepare(relativePath);
        File.WriteAllText(path, "not an image");
        return path;
    }

    public string InSource(string relativePath) => Path.Combine(Source, relativePath);

    /// <summary>
    /// Joins the program as Bootstrapper and App do: the config file is read with AppConfig.LoadAsync,
    /// the container creates MainWindowModel from it, and that becomes a shown MainWindow's
    /// DataContext; the model loads at once.
    /// </summary>
    public async Task<(MainWindow Window, MainWindowModel Model)> OpenAsync(string? sourcePath = null)
    {
        await File.WriteAllTextAsync(ConfigPath, JsonSerializer.Serialize(new
        {
            SourcePath = sourcePath ?? Source,
            PickedPath = Picked,
            UnpickedPath = Unpicked,
            GroupPattern = FolderPattern,
        }));
        var config = await AppConfig.LoadAsync(ConfigPath);
        var model = new ServiceCollection()
            .AddSingleton(config!)
            .AddSingleton(new ConfigFilePath(ConfigPath))
            .AddTransient<MainWindowModel>()
            .BuildServiceProvider()
            .GetRequiredService<MainWindowModel>();
        var window = new MainWindow { DataContext = model };
        window.Show();
        return (window, model);
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    private string Prepare(string relativePath)
    {
        string path = InSource(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }

    public void Dispose()
    {
        Directory.Delete(Root, recursive: true);
    }
}
