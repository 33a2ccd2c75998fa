/*
 * Sends one local file as a secure link in three server calls. The start call gets a request and a
 * storage target, the upload sends the bytes with a lowercase SHA-1 hex digest and reports percent
 * progress, and the complete call finishes the send. With end-to-end encryption, the whole file is
 * first encrypted in memory with AES-256-GCM under a random key. That key is then wrapped once per
 * recipient, using a key derived from the access code and the recipient's email, and the wrapped
 * keys travel in the complete request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JaldeVio.IntakeSender.Core.Models;

namespace JaldeVio.IntakeSender.Core.Services;

public sealed class IntakeSecureLinkSendService
{
    /// <summary>
    /// Web defaults give camelCase names, so each SecureLinkEnvelope serializes as recipientEmail,
    /// wrappedFileKey and wrapMetadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const string WrappingAlgorithmName = "PBKDF2-SHA256+A256GCM";
    /// <summary>
    /// This PBKDF2 iteration count is written into each envelope's metadata, and a reader must use
    /// the same count to derive the wrapping key again.
    /// </summary>
    private const int WrappingIterations = 310000;
    private readonly IntakeSenderApiService _api;

    public IntakeSecureLinkSendService(IntakeSenderApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Both precondition checks throw before any server call. The status callback is optional and
    /// receives human-readable progress text.
    /// </summary>
    public async Task SendAsync(
        IntakeSenderAuth auth,
        string filePath,
        string targetMode,
        string emailAddresses,
        Guid? groupId,
        IReadOnlyList<string> recipientEmails,
        string? accessCode,
        bool endToEndEncrypted,
        string? message,
        Action<string>? status = null,
        CancellationToken cancellationToken = default)
    {
        var fileInfo = new FileInfo(filePath);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("File not found.", filePath);
        if (endToEndEncrypted && string.IsNullOrWhiteSpace(accessCode))
            throw new InvalidOperationException("End-to-end encrypted links require an access code.");

        // The upload starts out describing the original file and is switched to the encrypted
        // buffer when encryption is on.
        PreparedEncryptedUpload? encrypted = null;
        var uploadName = fileInfo.Name;
        var uploadSize = fileInfo.Length;
        var uploadContentType = GuessContentType(fileInfo.Extension);

        if (endToEndEncrypted)
        {
            status?.Invoke($"Encrypting {fileInfo.Name}...");
            encrypted = await PrepareEncryptedUploadAsync(fileInfo, recipientEmails, accessCode!, cancellationToken);
            uploadName = encrypted.EncryptedFileName;
            // Ciphertext is the plaintext length plus a 16-byte tag, so a 1000-byte file uploads
            // 1016 bytes.
            uploadSize = encrypted.EncryptedBytes.LongLength;
            uploadContentType = "application/octet-stream";
        }

        status?.Invoke($"Preparing {fileInfo.Name}...");
        // FileName and FileSizeBytes describe the bytes actually stored, while the Original fields
        // always carry the local name and length. The two pairs match for a plain upload.
        var start = await _api.StartSendAsync(new IntakeSenderStartSendRequest
        {
            SenderId = auth.SenderId,
            DeviceToken = auth.DeviceToken,
            TargetMode = targetMode,
            EmailAddresses = emailAddresses,
            RecipientEmails = recipientEmails.ToList(),
            GroupId = groupId,
            FileName = uploadName,
            OriginalFileName = fileInfo.Name,
            FileSizeBytes = uploadSize,
            OriginalSizeBytes = fileInfo.Length,
            ContentType = uploadContentType,
            AccessCodeConfigured = !string.IsNullOrWhiteSpace(accessCode),
            EndToEndEncrypted = endToEndEncrypted,
            Message = message
        }, cancellationToken);

        status?.Invoke($"Uploading {fileInfo.Name}...");
        // The callbacks below share this value, so status fires only when the whole-number percent
        // changes.
        var lastPercent = -1;
        BackblazeUploadResponse uploaded;
        if (encrypted is not null)
        {
            // The digest is taken over the encrypted bytes because those are what gets stored.
            var encryptedSha1 = Convert.ToHexString(SHA1.HashData(encrypted.EncryptedBytes)).ToLowerInvariant();
            using var encryptedStream = new MemoryStream(encrypted.EncryptedBytes, writable: false);
            uploaded = await _api.UploadSecureLinkFileAsync(
                start,
                encryptedStream,
                encrypted.EncryptedBytes.LongLength,
                encryptedSha1,
                uploadContentType,
                cancellationToken,
                bytes =>
                {
                    // The result is integer percent, so 512 of 2048 bytes gives 25. The zero check
                    // avoids dividing by zero.
                    var percent = uploadSize == 0 ? 100 : (int)(bytes * 100 / uploadSize);
                    if (percent == lastPercent)
                        return;
                    lastPercent = percent;
                    status?.Invoke($"Uploading {fileInfo.Name}: {percent}%");
                });
        }
        else
        {
            // The digest is passed along with the stream, so the file is hashed in a separate pass
            // before the upload stream is opened.
            var sha1 = await CalculateSha1Async(fileInfo.FullName, cancellationToken);
            await using var stream = File.OpenRead(fileInfo.FullName);
            uploaded = await _api.UploadSecureLinkFileAsync(start, stream, fileInfo.Length, sha1, uploadContentType, cancellationToken, bytes =>
            {
                var percent = fileInfo.Length == 0 ? 100 : (int)(bytes * 100 / fileInfo.Length);
                if (percent == lastPercent)
                    return;
                lastPercent = percent;
                status?.Invoke($"Uploading {fileInfo.Name}: {percent}%");
            });
        }

        status?.Invoke($"Sending email for {fileInfo.Name}...");
        // The file name falls back to the one from the start response when the upload response
        // gives none. The access code is sent only for non-encrypted links.
        await _api.CompleteSendAsync(new IntakeSenderCompleteSendRequest
        {
            SenderId = auth.SenderId,
            DeviceToken = auth.DeviceToken,
            RequestId = start.RequestId,
            B2FileId = uploaded.FileId,
            B2FileName = string.IsNullOrWhiteSpace(uploaded.FileName) ? start.B2FileName : uploaded.FileName,
            StorageRegion = start.StorageRegion,
            OriginalFileName = fileInfo.Name,
            OriginalSizeBytes = fileInfo.Length,
            DownloadUrl = start.DownloadUrl,
            AccessCode = endToEndEncrypted ? null : accessCode,
            EndToEndEncrypted = endToEndEncrypted,
            EncryptionMetadata = encrypted?.EncryptionMetadata,
            EncryptedKeyEnvelopesJson = encrypted?.EncryptedKeyEnvelopesJson
        }, cancellationToken);
    }

    private static async Task<PreparedEncryptedUpload> PrepareEncryptedUploadAsync(
        FileInfo fileInfo,
        IReadOnlyList<string> recipientEmails,
        string accessCode,
        CancellationToken cancellationToken)
    {
        var recipients = recipientEmails
            .Select(NormalizeEmail)
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (recipients.Count == 0)
            throw new InvalidOperationException("Choose at least one recipient for an encrypted link.");

        // The whole file is held in memory, along with a ciphertext buffer 16 bytes larger.
        var plainBytes = await File.ReadAllBytesAsync(fileInfo.FullName, cancellationToken);
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var fileIv = RandomNumberGenerator.GetBytes(12);
        var encryptedBytes = EncryptAesGcm(fileKey, fileIv, plainBytes);
        // A fresh id is made for each send and bound into every envelope's additional data.
        var envelopeFileId = $"desktop_e2ee_{Guid.NewGuid():N}";
        var envelopes = recipients
            .Select(recipient => WrapFileKey(fileKey, accessCode, recipient, envelopeFileId))
            .ToList();

        // This metadata holds the file IV and the original name, type and size, but not the file
        // key, which appears only in wrapped form.
        var metadata = JsonSerializer.Serialize(new
        {
            version = 1,
            algorithm = "AES-256-GCM",
            fileIv = Convert.ToBase64String(fileIv),
            originalFileName = fileInfo.Name,
            originalContentType = GuessContentType(fileInfo.Extension),
            originalSizeBytes = fileInfo.Length
        }, JsonOptions);

        // The stored name gets a suffix, so "report.pdf" becomes "report.pdf.sawenc".
        return new PreparedEncryptedUpload(
            $"{fileInfo.Name}.sawenc",
            encryptedBytes,
            metadata,
            JsonSerializer.Serialize(envelopes, JsonOptions));
    }

    /// <summary>
    /// The KDF input is the access code, a NUL, and the normalized email, so one code yields a
    /// different 32-byte key per recipient. Each envelope gets a fresh salt and IV. Unwrapping with
    /// a different recipient or file id in the additional data fails the GCM tag check, and the
    /// metadata records every parameter needed to derive the key again.
    /// </summary>
    private static SecureLinkEnvelope WrapFileKey(byte[] fileKey, string accessCode, string recipientEmail, string fileId)
    {
        var normalizedRecipient = NormalizeEmail(recipientEmail);
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(12);
        var accessCodeBytes = Encoding.UTF8.GetBytes($"{accessCode}\0{normalizedRecipient}");
        var keyBytes = Rfc2898DeriveBytes.Pbkdf2(accessCodeBytes, salt, WrappingIterations, HashAlgorithmName.SHA256, 32);
        var additionalData =
            "JALDEVIO encrypted link file key v1\n" +
            normalizedRecipient + "\n" +
            fileId;
        var wrapped = EncryptAesGcm(keyBytes, iv, fileKey, Encoding.UTF8.GetBytes(additionalData));
        var metadata = JsonSerializer.Serialize(new
        {
            version = 1,
            algorithm = WrappingAlgorithmName,
            kdf = "PBKDF2",
            hash = "SHA-256",
            iterations = WrappingIterations,
            salt = Convert.ToBase64String(salt),
            iv = Convert.ToBase64String(iv),
            recipientEmail = normalizedRecipient,
            aad = additionalData
        }, JsonOptions);

        return new SecureLinkEnvelope(normalizedRecipient, Convert.ToBase64String(wrapped), metadata);
    }

    /// <summary>
    /// Returns the ciphertext followed by the 16-byte tag, so a 32-byte file key wraps to 48 bytes.
    /// Callers pass 12-byte IVs and 32-byte keys.
    /// </summary>
    private static byte[] EncryptAesGcm(byte[] key, byte[] iv, byte[] plainBytes, byte[]? additionalData = null)
    {
        var cipherBytes = new byte[plainBytes.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(key, tag.Length);
        aesGcm.Encrypt(iv, plainBytes, cipherBytes, tag, additionalData);
        var output = new byte[cipherBytes.Length + tag.Length];
        Buffer.BlockCopy(cipherBytes, 0, output, 0, cipherBytes.Length);
        Buffer.BlockCopy(tag, 0, output, cipherBytes.Length, tag.Length);
        return output;
    }

    /// <summary>
    /// Returns 40 lowercase hex characters, the same form used on the encrypted path.
    /// </summary>
    private static async Task<string> CalculateSha1Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA1.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Used both for de-duplication and inside the KDF input, so anyone deriving the key must
    /// normalize the email the same way.
    /// </summary>
    private static string NormalizeEmail(string value) => value.Trim().ToLowerInvariant();

    /// <summary>
    /// Matching ignores case and includes the dot, so ".JPG" gives image/jpeg, while an unknown or
    /// empty extension falls back to application/octet-stream.
    /// </summary>
    private static string GuessContentType(string extension)
        => extension.ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".zip" => "application/zip",
            ".rar" => "application/x-rar-compressed",
            ".7z" => "application/x-7z-compressed",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".txt" => "text/plain",
            ".csv" => "text/csv",
            _ => "application/octet-stream"
        };

    /// <summary>
    /// Holds everything PrepareEncryptedUploadAsync produces for the upload and the complete
    /// request.
    /// </summary>
    private sealed record PreparedEncryptedUpload(
        string EncryptedFileName,
        byte[] EncryptedBytes,
        string EncryptionMetadata,
        string EncryptedKeyEnvelopesJson);

    /// <summary>
    /// WrappedFileKey is base64 of the wrapped key plus its tag, and WrapMetadata is the JSON built
    /// in WrapFileKey.
    /// </summary>
    private sealed record SecureLinkEnvelope(string RecipientEmail, string WrappedFileKey, string WrapMetadata);
}
