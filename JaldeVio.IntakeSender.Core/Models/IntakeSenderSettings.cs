/*
 * Settings kept between runs: the pairing credentials, the sender's name and e-mail, and the last
 * recipient mode.
 */
using System;

namespace JaldeVio.IntakeSender.Core.Models;

public sealed class IntakeSenderSettings
{
    public Guid? SenderId { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string? SenderEmail { get; set; }
    public string LastTargetMode { get; set; } = "Email";
}
