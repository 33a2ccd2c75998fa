/*
 * Shapes of the JSON exchanged with the intake-sender API and with the storage upload, read and
 * written with the web defaults of IntakeSenderApiService (camelCase names, case-insensitive
 * reading). Requests that need a paired sender inherit SenderId and DeviceToken from
 * IntakeSenderAuth, which is itself the body of the options call. A send starts with
 * IntakeSenderStartSendRequest, whose answer carries the upload address, token and storage file
 * name; after the upload the client reports the storage file id back in
 * IntakeSenderCompleteSendRequest.
 */
using System;
using System.Collections.Generic;

namespace JaldeVio.IntakeSender.Core.Models;

public class IntakeSenderAuth
{
    public Guid? SenderId { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
}

public sealed class IntakeSenderPairResponse
{
    public Guid SenderId { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
}

public sealed class IntakeSenderOptionsResponse
{
    public List<IntakeSenderGroup> Groups { get; set; } = [];
}

public sealed class IntakeSenderGroup
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> Members { get; set; } = [];
}

public sealed class SaveSenderGroupRequest : IntakeSenderAuth
{
    public string Name { get; set; } = string.Empty;
    public List<string> Members { get; set; } = [];
}

public sealed class IntakeSenderStartSendRequest : IntakeSenderAuth
{
    /// <summary>
    /// The default matches the LastTargetMode default in IntakeSenderSettings; the tests also use
    /// the value Group.
    /// </summary>
    public string TargetMode { get; set; } = "Email";
    public string? EmailAddresses { get; set; }
    public List<string> RecipientEmails { get; set; } = [];
    public Guid? GroupId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    /// <summary>
    /// Bytes that will be uploaded, which can differ from OriginalSizeBytes: an encrypted send of 9
    /// bytes of text is expected to store 25.
    /// </summary>
    public long FileSizeBytes { get; set; }
    public long OriginalSizeBytes { get; set; }
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// Only says that an access code exists; the code itself goes later in
    /// IntakeSenderCompleteSendRequest.AccessCode.
    /// </summary>
    public bool AccessCodeConfigured { get; set; }
    public bool EndToEndEncrypted { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The upload address and token are for one Backblaze B2 style upload of B2FileName.
/// </summary>
public sealed class IntakeSenderStartSendResponse
{
    public Guid RequestId { get; set; }
    public string UploadUrl { get; set; } = string.Empty;
    public string UploadAuthorizationToken { get; set; } = string.Empty;
    /// <summary>
    /// Sent URL-escaped in X-Bz-File-Name on upload, then passed back in the complete request.
    /// </summary>
    public string B2FileName { get; set; } = string.Empty;
    public string StorageRegion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}

public sealed class BackblazeUploadResponse
{
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}

public sealed class IntakeSenderCompleteSendRequest : IntakeSenderAuth
{
    public Guid RequestId { get; set; }
    /// <summary>
    /// The FileId that the upload answered with.
    /// </summary>
    public string B2FileId { get; set; } = string.Empty;
    public string B2FileName { get; set; } = string.Empty;
    public string StorageRegion { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public long OriginalSizeBytes { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public string? AccessCode { get; set; }
    public bool EndToEndEncrypted { get; set; }
    public string? EncryptionMetadata { get; set; }
    /// <summary>
    /// JSON text; the encrypted test expects one envelope per recipient.
    /// </summary>
    public string? EncryptedKeyEnvelopesJson { get; set; }
}

/// <summary>
/// IsForceUpdate is not sent by the server; UpdateService sets it from MinimumVersion.
/// </summary>
public sealed class IntakeSenderUpdateInfo
{
    public string? LatestVersion { get; set; }
    public string? MinimumVersion { get; set; }
    public string SetupUrl { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public bool IsForceUpdate { get; set; }
}
