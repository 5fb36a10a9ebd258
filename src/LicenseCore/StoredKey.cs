using System.Text.Json;
using System.Text.Json.Serialization;

namespace HighlightAnswer.LicenseCore;

public enum KeyStatus { Unused, Active, Expired, Revoked, Deleted }

/// <summary>One row of keys-db.json (CloudKeyDto carries it in admin-state).</summary>
public class StoredKey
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

    [JsonIgnore] public int EffectiveMaxDevices => Math.Max(1, MaxDevices);

    /// <summary>New list of this key's devices: AllowedHwids plus ActivatedHwid (older rows), distinct, upper case.</summary>
    public List<string> GetDeviceHwids() =>
        (AllowedHwids ?? new List<string>()).Append(ActivatedHwid)
            .Where(h => !string.IsNullOrWhiteSpace(h))
            .Select(h => h.Trim().ToUpperInvariant())
            .Distinct()
            .ToList();

    /// <summary>AllowedHwids takes the device list; its first entry becomes the primary HWID.</summary>
    public void SyncPrimaryHwidFromDevices()
    {
        AllowedHwids = GetDeviceHwids();
        if (AllowedHwids.Count == 0) return;
        ActivatedHwid = AllowedHwids[0];
        BoundHwid = AllowedHwids[0];
    }
}

/// <summary>A PC that has used a free-week key (one per PC).</summary>
public sealed class FreeWeekHwidEntry
{
    public string Hwid { get; set; } = "";
    public string KeyId { get; set; } = "";
    public DateTimeOffset ActivatedUtc { get; set; }
    public string CustomerName { get; set; } = "";
}

/// <summary>The admin's cloud settings (admin-settings.json beside keys-db.json).</summary>
public sealed class AdminSettings : SellerConfig
{
    public string CloudApiSecret { get; set; } = "";

    /// <summary>No file or an unreadable one = empty settings.</summary>
    public static AdminSettings Load()
    {
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(AdminKeyStore.StorePath)!, "admin-settings.json");
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AdminSettings>(File.ReadAllText(path)) ?? new AdminSettings();
        }
        catch { }
        return new AdminSettings();
    }
}

/// <summary>A customer's activation, signed over the same fields as license.json.</summary>
public sealed class ActivationReport
{
    public string KeyId { get; set; } = "";
    public string Hwid { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string DurationCode { get; set; } = "";
    public DateTimeOffset ActivatedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string KeyFingerprint { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>True only when Signature is the licence HMAC (LocalLicense.ComputeSignature) of these fields.</summary>
    public bool Verify() => string.Equals(Signature, new LocalLicense
    {
        KeyId = KeyId, DurationCode = DurationCode, Hwid = Hwid,
        ActivatedUtc = ActivatedUtc, ExpiresUtc = ExpiresUtc, KeyFingerprint = KeyFingerprint,
    }.ComputeSignature(), StringComparison.OrdinalIgnoreCase);
}
