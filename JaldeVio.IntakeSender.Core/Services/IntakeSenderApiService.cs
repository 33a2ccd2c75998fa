/*
 * Calls the intake-sender API and uploads files straight to storage. Each API call posts its body
 * as JSON to a path under the HttpClient's base address and goes through ReadAsync, which throws
 * an HttpRequestException with the server's message on a failing status and otherwise deserializes
 * the answer. The upload posts the file stream to the absolute URL from the start answer, which
 * the base address does not affect, and reports progress as chunks are written. A send's calls
 * depend on each other in order: StartSendAsync gives the upload URL and token, and
 * CompleteSendAsync needs the file id the upload returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JaldeVio.IntakeSender.Core.Models;

namespace JaldeVio.IntakeSender.Core.Services;

public sealed class IntakeSenderApiService
{
    /// <summary>
    /// Shared with UpdateService, so update answers are read with the same camelCase,
    /// case-insensitive web rules.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new FlexibleListJsonConverterFactory() }
    };

    private readonly HttpClient _httpClient;

    public IntakeSenderApiService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<IntakeSenderPairResponse> PairAsync(string pairingToken, string senderName)
        => PostAsync<IntakeSenderPairResponse>("api/intake-sender/pair", new { PairingToken = pairingToken.Trim(), SenderName = senderName.Trim() });

    public Task<IntakeSenderOptionsResponse> GetOptionsAsync(IntakeSenderAuth auth)
        => PostAsync<IntakeSenderOptionsResponse>("api/intake-sender/options", auth);

    public Task<IntakeSenderGroup> SaveGroupAsync(SaveSenderGroupRequest request)
        => PostAsync<IntakeSenderGroup>("api/intake-sender/groups", request);

    public Task<IntakeSenderStartSendResponse> StartSendAsync(IntakeSenderStartSendRequest request, CancellationToken cancellationToken)
        => PostAsync<IntakeSenderStartSendResponse>("api/intake-sender/sends/start", request, cancellationToken);

    public Task CompleteSendAsync(IntakeSenderCompleteSendRequest request, CancellationToken cancellationToken)
        => PostAsync<JsonElement>("api/intake-sender/sends/complete", request, cancellationToken);

    /// <summary>
    /// A Backblaze B2 style upload: the token from the start answer authorizes it, and the storage
    /// refuses bytes whose SHA-1 is not the one given.
    /// </summary>
    public async Task<BackblazeUploadResponse> UploadSecureLinkFileAsync(
        IntakeSenderStartSendResponse start,
        Stream content,
        long contentLength,
        string sha1,
        string contentType,
        CancellationToken cancellationToken,
        Action<long>? bytesSent = null)
    {
        // ProgressStreamContent reports no length, so the ContentLength set below is what gives
        // the request its Content-Length header.
        using var request = new HttpRequestMessage(HttpMethod.Post, start.UploadUrl)
        {
            Content = new ProgressStreamContent(content, bytesSent)
        };
        // The token is the whole header value with no scheme, so it is added without header
        // parsing.
        request.Headers.TryAddWithoutValidation("Authorization", start.UploadAuthorizationToken);
        request.Headers.Add("X-Bz-File-Name", Uri.EscapeDataString(start.B2FileName));
        request.Headers.Add("X-Bz-Content-Sha1", sha1);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        request.Content.Headers.ContentLength = contentLength;
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<BackblazeUploadResponse>(response, cancellationToken);
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken = default)
    {
        // Serializing by runtime type sends every property of the real object, such as the Name
        // and Members of a SaveSenderGroupRequest together with the inherited SenderId and
        // DeviceToken.
        using var response = await _httpClient.PostAsync(path, JsonContent.Create(body, body.GetType(), options: JsonOptions), cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A refused call throws with the server's own message, so the window can show it.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(ReadServerMessage(body) ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);

        return JsonSerializer.Deserialize<T>(body, JsonOptions)
            ?? throw new HttpRequestException("The server sent an empty answer.", null, response.StatusCode);
    }

    private static string? ReadServerMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Non-JSON text, such as an HTML error page, becomes the message as it is.
            return string.IsNullOrWhiteSpace(body) ? null : body;
        }
    }

    /// <summary>
    /// Copies the stream in chunks and reports the running total of bytes sent after each one.
    /// </summary>
    private sealed class ProgressStreamContent(Stream source, Action<long>? bytesSent) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            // Progress comes per 81920-byte chunk: a 200000-byte file reports 81920, 163840, then
            // 200000.
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                bytesSent?.Invoke(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
