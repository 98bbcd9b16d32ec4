/*
 * Loads the app's XAML and, on a classic desktop lifetime only, awaits the Bootstrapper build,
 * then resolves MainWindowModel from its container and shows a MainWindow bound to it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ImagePicker.Shared;
using ImagePicker.Windows.Main;
using Microsoft.Extensions.DependencyInjection;

namespace ImagePicker;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        // Awaited first, so the model is resolved only once the build is done.
        await Bootstrapper.Instance.BuildAsync();
        var model = Bootstrapper.Instance.GetServiceProvider().GetRequiredService<MainWindowModel>();
        desktop.MainWindow = new MainWindow { DataContext = model };
        desktop.MainWindow.Show();
    }
}
