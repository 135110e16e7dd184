/*
 * Keeps AppSettings as JSON in the per-user application data folder. A missing file gives the
 * defaults; a save writes a temporary file and moves it over the old one, so it is replaced whole.
 */
using System.Text.Json;

namespace ZenroFen.Services;

public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path;

    public SettingsService() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ApplicationIdentity.DataFolder, "settings.json"))
    {
    }

    internal SettingsService(string path) => _path = path;

    public async Task<AppSettings> LoadAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (!File.Exists(_path)) return new AppSettings();
            await using var file = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<AppSettings>(file, Options) ?? new AppSettings();
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(AppSettings settings)
    {
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings, Options));
            File.Move(temporary, _path, overwrite: true);
        }
        finally { _gate.Release(); }
    }
}
