using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using JaldeVio.IntakeSender.Core.Models;

namespace JaldeVio.IntakeSender.Core.Services;

public sealed class UpdateService
{
    private readonly HttpClient _httpClient;

    public UpdateService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Returns null when the current version is the server's latest or newer, or when the server
    /// names no latest version.
    /// </summary>
    public async Task<IntakeSenderUpdateInfo?> CheckAsync(string currentVersion)
    {
        var update = await _httpClient.GetFromJsonAsync<IntakeSenderUpdateInfo>("api/intake-sender/update", IntakeSenderApiService.JsonOptions);
        if (update is null
            || !Version.TryParse(currentVersion, out var current)
            || !Version.TryParse(update.LatestVersion, out var latest)
            || current >= latest)
            return null;

        update.IsForceUpdate = Version.TryParse(update.MinimumVersion, out var minimum) && current < minimum;
        return update;
    }
}
