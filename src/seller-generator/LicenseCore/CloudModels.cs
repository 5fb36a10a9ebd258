using System.Text.Json;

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
public sealed class CloudKeyDto : StoredKey
{
    public static CloudKeyDto FromStored(StoredKey k) =>
        JsonSerializer.Deserialize<CloudKeyDto>(JsonSerializer.Serialize(k))!;

    public StoredKey ToStored() =>
        JsonSerializer.Deserialize<StoredKey>(JsonSerializer.Serialize<StoredKey>(this))!;
}
