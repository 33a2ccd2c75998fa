/*
 * Runs the intake sender's client services against a locally started server and checks the
 * results. Most tests start their own server in a fresh folder, pair a sender with an issued
 * invitation code, then call the API, send or update services. They inspect what the server
 * recorded in its outbox and storage. The encrypted-send test re-derives the keys itself with
 * PBKDF2 and AES-GCM to prove a recipient could decrypt the stored bytes. The last test checks
 * only how list shapes in JSON are read, with no server.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JaldeVio.IntakeSender.Core.Models;
using JaldeVio.IntakeSender.Core.Services;

namespace JaldeVio.IntakeSender.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Pairs a new sender with a freshly issued code and packs the returned sender id and device
    /// token into the credentials that later calls need.
    /// </summary>
    private static async Task<(IntakeSenderApiService Api, IntakeSenderAuth Auth)> PairAsync(StubServer server)
    {
        var api = new IntakeSenderApiService(new HttpClient { BaseAddress = new Uri(server.Url) });
        var paired = await api.PairAsync(await server.IssueCodeAsync(), "Front desk");
        return (api, new IntakeSenderAuth { SenderId = paired.SenderId, DeviceToken = paired.DeviceToken });
    }

    [Fact]
    public async Task PairingIsRefusedWithTheServersMessageWhenTheCodeIsUsed()
    {
        await using var server = await StubServer.StartAsync();
        var api = new IntakeSenderApiService(new HttpClient { BaseAddress = new Uri(server.Url) });
        var code = await server.IssueCodeAsync();

        // The display name is sent with surrounding spaces, and the assertion below expects it
        // back trimmed.
        var paired = await api.PairAsync(code, " Front desk ");
        // Reusing the same code must fail, and the exception message is expected to carry the
        // server's own wording.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.PairAsync(code, "Back office"));

        Assert.Equal("Front desk", paired.DisplayName);
        Assert.NotEmpty(paired.DeviceToken);
        Assert.Equal("This invitation code has already been used.", refused.Message);
    }

    [Fact]
    public async Task SavedGroupIsListedForItsSenderOnly()
    {
        await using var server = await StubServer.StartAsync();
        var (api, auth) = await PairAsync(server);

        var saved = await api.SaveGroupAsync(new SaveSenderGroupRequest { SenderId = auth.SenderId, DeviceToken = auth.DeviceToken, Name = "Clients", Members = ["anna@example.com"] });
        var options = await api.GetOptionsAsync(auth);
        // The right sender id with a wrong token must be refused, so listing depends on the token
        // and not only on the id.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetOptionsAsync(new IntakeSenderAuth { SenderId = auth.SenderId, DeviceToken = "stolen" }));

        Assert.Equal(saved.Id, Assert.Single(options.Groups).Id);
        Assert.Equal(["anna@example.com"], options.Groups[0].Members);
    }

    [Fact]
    public async Task PlainSendUploadsTheFileAndRecordsTheMail()
    {
        await using var server = await StubServer.StartAsync();
        var (api, auth) = await PairAsync(server);
        var path = server.WriteFile("report.txt", "quarterly numbers");
        var statuses = new List<string>();

        // With encryption off (the false flag), the file should reach storage byte for byte, and
        // the status callback should report the upload reaching 100%.
        await new IntakeSecureLinkSendService(api).SendAsync(auth, path, "Email", "anna@example.com", null, ["anna@example.com"], "1234", false, "For you", statuses.Add);

        // Sent() pairs each outbox mail with its stored file, so a single entry means one mail and
        // one upload.
        var (mail, stored) = Assert.Single(server.Sent());
        Assert.Equal("quarterly numbers", Encoding.UTF8.GetString(stored));
        Assert.Equal("anna@example.com", mail.GetProperty("to")[0].GetString());
        Assert.Equal("For you", mail.GetProperty("note").GetString());
        Assert.Contains("Uploading report.txt: 100%", statuses);
    }

    [Fact]
    public async Task EncryptedSendDecryptsWithTheAccessCodeAndTheRecipientsEnvelope()
    {
        await using var server = await StubServer.StartAsync();
        var (api, auth) = await PairAsync(server);
        var path = server.WriteFile("secret.txt", "the plans");
        var service = new IntakeSecureLinkSendService(api);

        // An access code of only whitespace with encryption on is rejected before anything is
        // sent, as the single outbox entry below confirms.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendAsync(auth, path, "Email", "a@example.com", null, ["a@example.com"], " ", true, null));
        // Recipients are given with padding and mixed case, and one envelope per recipient is
        // expected, each under the trimmed, lowercased address.
        await service.SendAsync(auth, path, "Email", "", null, [" Anna@Example.com ", "bob@example.org"], "tiger-42", true, null);

        var (mail, stored) = Assert.Single(server.Sent());
        var envelopes = mail.GetProperty("encryptedKeyEnvelopes");
        Assert.Equal(2, envelopes.GetArrayLength());
        var envelope = envelopes[0];
        var wrap = JsonDocument.Parse(envelope.GetProperty("wrapMetadata").GetString()!).RootElement;
        Assert.Equal("anna@example.com", envelope.GetProperty("recipientEmail").GetString());
        // Rebuilds the wrapping key as a recipient would: PBKDF2-SHA256 over the access code, a
        // NUL separator and the normalized email, with salt and iteration count from the wrap
        // metadata, giving 32 bytes for AES-256.
        var wrappingKey = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes("tiger-42\0anna@example.com"), Bytes(wrap, "salt"), wrap.GetProperty("iterations").GetInt32(), HashAlgorithmName.SHA256, 32);
        // Unwrapping also authenticates the envelope's aad string, so changed metadata makes the
        // decryption throw.
        var fileKey = Decrypt(wrappingKey, Bytes(wrap, "iv"), Convert.FromBase64String(envelope.GetProperty("wrappedFileKey").GetString()!), Encoding.UTF8.GetBytes(wrap.GetProperty("aad").GetString()!));
        var metadata = JsonDocument.Parse(mail.GetProperty("encryptionMetadata").GetString()!).RootElement;
        // The stored bytes are decrypted with no additional data, so the file is bound only to its
        // key and IV.
        Assert.Equal("the plans", Encoding.UTF8.GetString(Decrypt(fileKey, Bytes(metadata, "fileIv"), stored, null)));
    }

    [Fact]
    public async Task UpdateCheckFollowsTheServersLatestAndMinimumVersions()
    {
        await using var server = await StubServer.StartAsync();
        var updates = new UpdateService(new HttpClient { BaseAddress = new Uri(server.Url) });

        // With no versions configured, the check returns null, meaning no update.
        Assert.Null(await updates.CheckAsync("1.0.0"));
        // The checks below rely on the running server picking up these changed settings on later
        // requests.
        server.App.Configuration["Update:LatestVersion"] = "1.2.0";
        server.App.Configuration["Update:MinimumVersion"] = "1.1.0";
        server.App.Configuration["Update:SetupUrl"] = "http://localhost/setup";
        // 1.0.0 is below the minimum 1.1.0, so the update is forced; 1.1.0 meets the minimum but
        // trails the latest 1.2.0, so it is only offered; 1.2.0 gets null.
        var required = await updates.CheckAsync("1.0.0");
        var available = await updates.CheckAsync("1.1.0");

        Assert.True(required!.IsForceUpdate);
        Assert.Equal("http://localhost/setup", required.SetupUrl);
        Assert.False(available!.IsForceUpdate);
        Assert.Null(await updates.CheckAsync("1.2.0"));
    }

    [Fact]
    public void ListsAreReadBareOrWrapped()
    {
        // Groups wrapped in data and $values, and members wrapped in items, are all unwrapped, and
        // the null array entry is dropped, leaving one group.
        var wrapped = JsonSerializer.Deserialize<IntakeSenderOptionsResponse>(
            """{"groups":{"data":{"$values":[{"name":"A","members":{"items":["a@example.com"]}},null]}}}""", IntakeSenderApiService.JsonOptions)!;
        // An object holding no recognised list, or a null, yields an empty list rather than null.
        var other = JsonSerializer.Deserialize<IntakeSenderOptionsResponse>("""{"groups":{"total":3}}""", IntakeSenderApiService.JsonOptions)!;
        var missing = JsonSerializer.Deserialize<IntakeSenderOptionsResponse>("""{"groups":null}""", IntakeSenderApiService.JsonOptions)!;

        Assert.Equal("a@example.com", Assert.Single(Assert.Single(wrapped.Groups).Members));
        Assert.Empty(other.Groups);
        Assert.Empty(missing.Groups);
    }

    /// <summary>
    /// Reads a base64 string property as bytes, and throws if the property is absent.
    /// </summary>
    private static byte[] Bytes(JsonElement element, string name) => Convert.FromBase64String(element.GetProperty(name).GetString()!);

    /// <summary>
    /// Expects the 16-byte GCM tag after the ciphertext and splits it off; a wrong key, IV, tag or
    /// additional data makes Decrypt throw.
    /// </summary>
    private static byte[] Decrypt(byte[] key, byte[] iv, byte[] cipherWithTag, byte[]? additionalData)
    {
        var plain = new byte[cipherWithTag.Length - 16];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(iv, cipherWithTag.AsSpan(0, plain.Length), cipherWithTag.AsSpan(plain.Length), plain, additionalData);
        return plain;
    }
}
