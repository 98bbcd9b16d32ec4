/*
 * Parses command-line options, loads the configuration and builds the dependency-injection
 * container that the rest of the app resolves from. BuildAsync must finish before
 * GetServiceProvider is called.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using ImagePicker.Windows.Main;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ImagePicker.Shared;

public class Bootstrapper : IAsyncDisposable
{
    /// <summary>
    /// A single shared instance; the private constructor keeps other instances from being created.
    /// </summary>
    public static Bootstrapper Instance { get; } = new();

    public class Options
    {
        [Option('v', "verbose")]
        public bool Verbose { get; set; }
        
        [Option('c', "config")]
        public string ConfigPath { get; set; } = "config.json";
    }

    private ServiceProvider? _serviceProvider;
    
    private Bootstrapper()
    {
    }

    public async ValueTask BuildAsync(CancellationToken cancellationToken = default)
    {
        var options = CommandLine.Parser.Default.ParseArguments<Options>(Environment.GetCommandLineArgs());
        // On a failed parse, such as an unknown option or a help request, the parser has already
        // written the errors or the help text and Value is null, so the program ends here.
        if (options.Tag == ParserResultType.NotParsed)
        {
            Environment.Exit(options.Errors.IsHelp() ? 0 : 1);
        }
        string? configPath = options.Value.ConfigPath;
        
        AppConfig? config = null;
        try
        {
            // A missing file falls back to defaults below; other read or JSON errors still
            // propagate.
            config = await AppConfig.LoadAsync(configPath);
        }
        catch (FileNotFoundException)
        {
        }
        config ??= new AppConfig();

        ServiceCollection services = new ServiceCollection();
        services.AddSingleton<AppConfig>(config);
        // Registering the path lets consumers reach the file the settings came from.
        services.AddSingleton<ConfigFilePath>(new ConfigFilePath(Value: configPath));
        // Each resolution creates a new MainWindowModel.
        services.AddTransient<MainWindowModel>();
        _serviceProvider = services.BuildServiceProvider();
    }

    public ServiceProvider GetServiceProvider()
    {
        // Throws until BuildAsync has assigned the provider.
        return _serviceProvider ?? throw new NullReferenceException();
    }

    public async ValueTask DisposeAsync()
    {
        
    }
}

public record ConfigFilePath(string Value);
