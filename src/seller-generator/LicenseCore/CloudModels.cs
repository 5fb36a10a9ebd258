namespace HighlightAnswer.LicenseCore;

/// <summary>Where the licence Cloud Worker is.</summary>
public class SellerConfig
{
    public string CloudApiUrl { get; set; } = "";
}

/// <summary>One row of the Cloud Worker's /activations list.</summary>
public sealed class CloudActivation
{
    public string KeyId { get; set; } = "";
    public string DurationCode { get; set; } = "";
    public DateTimeOffset? ActivatedUtc { get; set; }
    public string CustomerName { get; set; } = "";
    public string Hwid { get; set; } = "";
    public string MachineName { get; set; } = "";
    public DateTimeOffset? ExpiresUtc { get; set; }
}

/// <summary>The admin state kept in Cloud KV (/admin-state).</summary>
public sealed class AdminCloudState
{
    public List<CloudKeyDto> Keys { get; set; } = new();
    public List<string> RevokedKeyIds { get; set; } = new();
    public List<FreeWeekHwidEntry> FreeWeekUsedHwids { get; set; } = new();
    public Dictionary<string, string> DiscordByKeyId { get; set; } = new();
}

/// <summary>A StoredKey as it travels in admin-state.</summary>
public sealed class CloudKeyDto
{
    public string KeyId { get; set; } = "";
    public string DurationCode { get; set; } = "";
    public string KeyString { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public string BoundHwid { get; set; } = "";
    public KeyStatus Status { get; set; }
    public string Customer { get; set; } = "";
    public string Notes { get; set; } = "";
    public string BulkFileNumber { get; set; } = "";
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string ActivatedHwid { get; set; } = "";
    public DateTimeOffset? ActivatedUtc { get; set; }
    public string MachineName { get; set; } = "";
    public List<string>? AllowedHwids { get; set; }
    public int MaxDevices { get; set; } = 1;
    public string DiscordUserId { get; set; } = "";
    public DateTimeOffset? DiscordLinkedUtc { get; set; }

    public static CloudKeyDto FromStored(StoredKey k) => new()
    {
        KeyId = k.KeyId, DurationCode = k.DurationCode, KeyString = k.KeyString, CreatedUtc = k.CreatedUtc,
        BoundHwid = k.BoundHwid, Status = k.Status, Customer = k.Customer, Notes = k.Notes,
        BulkFileNumber = k.BulkFileNumber, ExpiresUtc = k.ExpiresUtc, ActivatedHwid = k.ActivatedHwid,
        ActivatedUtc = k.ActivatedUtc, MachineName = k.MachineName, AllowedHwids = k.AllowedHwids?.ToList(),
        MaxDevices = k.MaxDevices, DiscordUserId = k.DiscordUserId, DiscordLinkedUtc = k.DiscordLinkedUtc,
    };

    public StoredKey ToStored() => new()
    {
        KeyId = (KeyId ?? "").Trim().ToUpperInvariant(), DurationCode = DurationCode, KeyString = KeyString,
        CreatedUtc = CreatedUtc, BoundHwid = BoundHwid, Status = Status, Customer = Customer, Notes = Notes,
        BulkFileNumber = BulkFileNumber, ExpiresUtc = ExpiresUtc, ActivatedHwid = ActivatedHwid,
        ActivatedUtc = ActivatedUtc, MachineName = MachineName, AllowedHwids = AllowedHwids?.ToList(),
        MaxDevices = MaxDevices, DiscordUserId = DiscordUserId, DiscordLinkedUtc = DiscordLinkedUtc,
    };
}
