/*
 * Reads and writes the sender's settings as indented JSON at the path AppPaths gives, with web
 * naming, so properties are stored in camelCase.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using JaldeVio.IntakeSender.Core.Models;

namespace JaldeVio.IntakeSender.Core.Services;

public sealed class JsonSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly AppPaths _paths;

    public JsonSettingsStore(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// A missing settings file gives the defaults, as on the first start.
    /// </summary>
    public async Task<IntakeSenderSettings> LoadAsync()
    {
        if (!File.Exists(_paths.SettingsFilePath))
            return new IntakeSenderSettings();

        await using var stream = File.OpenRead(_paths.SettingsFilePath);
        // A file holding the JSON null also gives the defaults; malformed JSON throws
        // JsonException.
        return await JsonSerializer.DeserializeAsync<IntakeSenderSettings>(stream, JsonOptions) ?? new IntakeSenderSettings();
    }

    public Task SaveAsync(IntakeSenderSettings settings)
        => File.WriteAllTextAsync(_paths.SettingsFilePath, JsonSerializer.Serialize(settings, JsonOptions));
}
