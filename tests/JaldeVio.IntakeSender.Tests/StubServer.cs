/*
 * Runs the intake server in-process on a loopback address with a port the OS picks, keeping its
 * data in a new temporary folder. Helpers issue invitation codes, place files to send and read
 * back what was sent. The assembly attribute points Avalonia's headless test setup at
 * BuildAvaloniaApp. Disposal stops the server before deleting the folder.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using JaldeVio.IntakeSender.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(JaldeVio.IntakeSender.Tests.StubServer))]

namespace JaldeVio.IntakeSender.Tests;

/// <summary>
/// The server stand-in on a loopback port, with its data, the app's settings and the files to
/// send in one temporary folder.
/// </summary>
internal sealed class StubServer : IAsyncDisposable
{
    private StubServer(WebApplication app, string directory)
    {
        App = app;
        Directory = directory;
    }

    public WebApplication App { get; }
    public string Directory { get; }
    /// <summary>
    /// Port 0 means the real port is known only after start, so the first bound URL is read, and
    /// the trailing slash lets relative API paths be appended.
    /// </summary>
    public string Url => App.Urls.First() + "/";

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<JaldeVio.IntakeSender.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static async Task<StubServer> StartAsync()
    {
        // A fresh folder per server keeps tests from seeing each other's data.
        var directory = System.IO.Directory.CreateTempSubdirectory("intake-test-").FullName;
        var app = IntakeServer.Create(["--urls", "http://127.0.0.1:0", "--DataDirectory", directory]);
        await app.StartAsync();
        return new StubServer(app, directory);
    }

    public async Task<string> IssueCodeAsync()
    {
        using var client = new HttpClient();
        // The code is requested with an empty POST on a separate client, apart from the API
        // service under test.
        var answer = await (await client.PostAsync(Url + "api/intake-sender/invitations", null)).Content.ReadFromJsonAsync<JsonElement>();
        return answer.GetProperty("code").GetString()!;
    }

    public string WriteFile(string name, string text)
    {
        var path = Path.Combine(Directory, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Each mail in the outbox, with the bytes stored for it.
    /// </summary>
    public (JsonElement Mail, byte[] Stored)[] Sent() => System.IO.Directory.GetFiles(Path.Combine(Directory, "outbox"))
        .Select(path => (JsonDocument.Parse(File.ReadAllText(path)).RootElement,
            File.ReadAllBytes(Path.Combine(Directory, "storage", Path.GetFileNameWithoutExtension(path)))))
        .ToArray();

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        // The server is disposed first so it is no longer writing to the folder when the folder is
        // deleted.
        System.IO.Directory.Delete(Directory, true);
    }
}
