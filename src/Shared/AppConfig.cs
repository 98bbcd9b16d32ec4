/*
 * Holds user settings with defaults, and reads or writes them as indented JSON.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace ImagePicker.Shared;

public sealed class AppConfig
{
    public const int DefaultMaxFileCount = 15_000;
    public const int DefaultMaxGroupSize = 100;
    
    public string? SourcePath { get; set; }
    public int MaxFileCount { get; set; } = DefaultMaxFileCount;
    
    public int MaxGroupSize { get; set; } = DefaultMaxGroupSize;
    
    public string? PickedPath { get; set; }
    
    public string? UnpickedPath { get; set; }
    
    public string? GroupPattern { get; set; }

    private static readonly JsonSerializerOptions _options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    /// <summary>
    /// Throws FileNotFoundException when the file is absent. Properties missing from the JSON keep
    /// their initializer defaults, and a literal null document yields null.
    /// </summary>
    public static async ValueTask<AppConfig?> LoadAsync(string configPath)
    {
        await using var stream = new FileStream(configPath, FileMode.Open);
        return await JsonSerializer.DeserializeAsync<AppConfig>(stream, _options);
    }

    public async ValueTask SaveAsync(string configPath)
    {
        // FileMode.Create replaces any existing file, so stale content never trails the new JSON.
        await using var stream = new FileStream(configPath, FileMode.Create);
        await JsonSerializer.SerializeAsync(stream, this, _options);
    }
}
