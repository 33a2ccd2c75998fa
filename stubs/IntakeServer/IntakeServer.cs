// Stand-in for the Drasarix server, its Backblaze B2 file storage and its mail service, for running
// and testing the sender app on this machine. It keeps its state in memory, stores uploads under
// DataDirectory/storage and records each mail it would send as a JSON file in DataDirectory/outbox.
// Update answers come from the settings Update:LatestVersion, Update:MinimumVersion,
// Update:SetupUrl and Update:ReleaseNotes; with none set there is no update.
using System.Security.Cryptography;
using System.Text.Json;

namespace JaldeVio.IntakeSender.Stubs;

public static class IntakeServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://localhost:5080");
        var app = builder.Build();
        var dataDirectory = Path.GetFullPath(app.Configuration["DataDirectory"] ?? "intake-server-data");
        var storage = Directory.CreateDirectory(Path.Combine(dataDirectory, "storage")).FullName;
        var outbox = Directory.CreateDirectory(Path.Combine(dataDirectory, "outbox")).FullName;
        var state = new State();

        Console.WriteLine($"Invitation code: {state.IssueInvitation()} (valid 1 hour, single use)");
        Console.WriteLine($"Outbox: {outbox}");

        app.MapPost("/api/intake-sender/invitations", () => new { code = state.IssueInvitation() });

        app.MapPost("/api/intake-sender/pair", (PairRequest request) =>
        {
            lock (state)
            {
                if (!state.Invitations.TryGetValue(request.PairingToken?.Trim() ?? "", out var invitation))
                    return Refuse("This invitation code is not valid.");
                if (invitation.Used)
                    return Refuse("This invitation code has already been used.");
                if (invitation.ExpiresAt < DateTimeOffset.UtcNow)
                    return Refuse("This invitation code has expired. Request a new code.");
                var name = request.SenderName?.Trim() ?? "";
                if (name.Length == 0)
                    return Refuse("Enter a sender name.");
                if (state.Senders.Values.Any(sender => sender.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return Refuse($"The sender name \"{name}\" is already taken.");

                invitation.Used = true;
                var newSender = new Sender(Guid.NewGuid(), name, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
                state.Senders[newSender.Id] = newSender;
                return Results.Ok(new { senderId = newSender.Id, deviceToken = newSender.DeviceToken, displayName = name, email = (string?)null });
            }
        });

        app.MapPost("/api/intake-sender/options", (Auth request) =>
        {
            lock (state)
                return state.Authenticate(request) is { } sender ? Results.Ok(new { groups = sender.Groups }) : Unauthorized();
        });

        app.MapPost("/api/intake-sender/groups", (GroupRequest request) =>
        {
            lock (state)
            {
                if (state.Authenticate(request) is not { } sender)
                    return Unauthorized();
                var members = request.Members.Select(member => member.Trim()).Where(member => member.Length > 0).ToList();
                if (string.IsNullOrWhiteSpace(request.Name) || members.Count == 0)
                    return Refuse("A group needs a name and at least one member.");
                var group = new Group(Guid.NewGuid(), request.Name.Trim(), members);
                sender.Groups.Add(group);
                return Results.Ok(group);
            }
        });

        app.MapPost("/api/intake-sender/sends/start", (StartRequest request, HttpRequest http) =>
        {
            lock (state)
            {
                if (state.Authenticate(request) is not { } sender)
                    return Unauthorized();
                var recipients = request.RecipientEmails;
                if (request.TargetMode == "Group")
                {
                    if (sender.Groups.FirstOrDefault(group => group.Id == request.GroupId) is not { } group)
                        return Refuse("The contact group was not found.");
                    recipients = group.Members;
                }
                if (recipients.Count == 0)
                    return Refuse("Choose at least one recipient.");

                var send = new Send(Guid.NewGuid(), sender, request, recipients, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
                state.Sends[send.Id] = send;
                var origin = $"{http.Scheme}://{http.Host}";
                return Results.Ok(new
                {
                    requestId = send.Id,
                    uploadUrl = $"{origin}/b2/upload/{send.Id}",
                    uploadAuthorizationToken = send.UploadToken,
                    b2FileName = $"{send.Id:N}/{request.FileName}",
                    storageRegion = "local",
                    downloadUrl = $"{origin}/download/{send.Id:N}"
                });
            }
        });

        // Answers like a B2 upload_file URL, but unlike B2 it ignores the Content-Type header,
        // which B2 requires, and it always checks a hex SHA-1, where B2 also accepts do_not_verify
        // and hex_digits_at_end.
        app.MapPost("/b2/upload/{id:guid}", async (Guid id, HttpRequest http) =>
        {
            Send? send;
            lock (state)
                state.Sends.TryGetValue(id, out send);
            if (send is null || http.Headers.Authorization != send.UploadToken)
                return Refuse("The upload is not authorized.", StatusCodes.Status401Unauthorized);

            using var buffer = new MemoryStream();
            await http.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (bytes.Length != send.Request.FileSizeBytes)
                return Refuse("The uploaded size does not match the announced size.");
            if (!Convert.ToHexString(SHA1.HashData(bytes)).Equals(http.Headers["X-Bz-Content-Sha1"], StringComparison.OrdinalIgnoreCase))
                return Refuse("Checksum did not match data received.");

            await File.WriteAllBytesAsync(Path.Combine(storage, id.ToString("N")), bytes);
            send.FileId = Guid.NewGuid().ToString("N");
            // B2 answers an upload with more fields, such as contentSha1, contentType and
            // uploadTimestamp; this stub returns only fileId, fileName and contentLength, and its
            // fileId is a random hex string.
            return Results.Ok(new { fileId = send.FileId, fileName = Uri.UnescapeDataString(http.Headers["X-Bz-File-Name"].ToString()), contentLength = bytes.Length });
        });

        app.MapPost("/api/intake-sender/sends/complete", async (CompleteRequest request) =>
        {
            Send? send;
            lock (state)
            {
                if (state.Authenticate(request) is not { } sender)
                    return Unauthorized();
                if (!state.Sends.TryGetValue(request.RequestId, out send) || send.Sender != sender)
                    return Refuse("The send was not found.");
                if (send.FileId is null || send.FileId != request.B2FileId)
                    return Refuse("The file has not been uploaded.");
            }

            var mail = new
            {
                from = send.Sender.Name,
                to = send.Recipients,
                subject = $"{send.Sender.Name} sent you {request.OriginalFileName}",
                downloadUrl = request.DownloadUrl,
                note = send.Request.Message,
                fileName = request.OriginalFileName,
                sizeBytes = request.OriginalSizeBytes,
                storedFileName = request.B2FileName,
                accessCodeRequired = send.Request.AccessCodeConfigured,
                endToEndEncrypted = request.EndToEndEncrypted,
                encryptionMetadata = request.EncryptionMetadata,
                encryptedKeyEnvelopes = request.EncryptedKeyEnvelopesJson is null ? (JsonElement?)null : JsonDocument.Parse(request.EncryptedKeyEnvelopesJson).RootElement
            };
            await File.WriteAllTextAsync(Path.Combine(outbox, $"{send.Id:N}.json"), JsonSerializer.Serialize(mail, new JsonSerializerOptions { WriteIndented = true }));
            return Results.Ok(new { requestId = send.Id });
        });

        app.MapGet("/api/intake-sender/update", (IConfiguration configuration) => new
        {
            latestVersion = configuration["Update:LatestVersion"],
            minimumVersion = configuration["Update:MinimumVersion"],
            setupUrl = configuration["Update:SetupUrl"],
            releaseNotes = configuration["Update:ReleaseNotes"]
        });

        return app;
    }

    private static IResult Refuse(string message, int statusCode = StatusCodes.Status400BadRequest)
        => Results.Json(new { message }, statusCode: statusCode);

    private static IResult Unauthorized()
        => Refuse("This sender is not paired or its device token is no longer valid.", StatusCodes.Status401Unauthorized);

    private sealed class State
    {
        public Dictionary<string, Invitation> Invitations { get; } = new();
        public Dictionary<Guid, Sender> Senders { get; } = new();
        public Dictionary<Guid, Send> Sends { get; } = new();

        public string IssueInvitation()
        {
            var code = "sair_sxp_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            lock (this)
                Invitations[code] = new Invitation { ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
            return code;
        }

        public Sender? Authenticate(Auth auth)
            => auth.SenderId is { } id && Senders.TryGetValue(id, out var sender) && sender.DeviceToken == auth.DeviceToken ? sender : null;
    }

    private sealed class Invitation
    {
        public DateTimeOffset ExpiresAt { get; init; }
        public bool Used { get; set; }
    }

    private sealed record Sender(Guid Id, string Name, string DeviceToken)
    {
        public List<Group> Groups { get; } = [];
    }

    private sealed record Group(Guid Id, string Name, List<string> Members);

    private sealed record Send(Guid Id, Sender Sender, StartRequest Request, List<string> Recipients, string UploadToken)
    {
        public string? FileId { get; set; }
    }

    public record Auth(Guid? SenderId, string? DeviceToken);
    public sealed record PairRequest(string? PairingToken, string? SenderName);
    public sealed record GroupRequest(Guid? SenderId, string? DeviceToken, string? Name, List<string> Members) : Auth(SenderId, DeviceToken);
    public sealed record StartRequest(Guid? SenderId, string? DeviceToken, string TargetMode, List<string> RecipientEmails, Guid? GroupId, string FileName, long FileSizeBytes, bool AccessCodeConfigured, string? Message) : Auth(SenderId, DeviceToken);
    public sealed record CompleteRequest(Guid? SenderId, string? DeviceToken, Guid RequestId, string B2FileId, string B2FileName, string OriginalFileName, long OriginalSizeBytes, string DownloadUrl, bool EndToEndEncrypted, string? EncryptionMetadata, string? EncryptedKeyEnvelopesJson) : Auth(SenderId, DeviceToken);
}
