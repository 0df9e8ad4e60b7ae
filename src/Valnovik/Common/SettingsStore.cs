using System.IO;
using System.Text.Json;

namespace Valnovik.Common;

/// <summary>One JSON file holding one value. A missing or unreadable file gives a fresh value, so a
/// damaged file costs the settings, never the start.</summary>
public sealed class SettingsStore<T>(string file) where T : new()
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string FilePath { get; } = file;

    public T Load()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), Options) ?? new T() : new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new T();
        }
    }

    /// <summary>Written beside the file and moved over it, so a crash leaves the old file or the new
    /// one, never half of one.</summary>
    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
