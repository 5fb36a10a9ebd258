using System.Security.Cryptography;
using System.Text;

namespace HighlightAnswer.LicenseCore;

/// <summary>Licence tiers; each has a one-letter type code (LicenseDurationInfo.Code).</summary>
public enum LicenseDuration { Day, Week, Month, Lifetime, FreeWeek, Promotion, Trial, ChromeLifetime }

/// <summary>The product's HMAC key for HA1 keys, license.json, clock-seal.json and the online stamp.</summary>
public static class LicenseSecrets
{
    public const string MasterHmacKey = "HighlightAnswer.HA1.7f3c9a2e61d84b05a9e2c4f18b6d0e73";
}

/// <summary>HA1 licence keys: <c>HA1-KEYID-TYPE-SIGNATURE</c>, signed with <see cref="LicenseSecrets.MasterHmacKey"/>.</summary>
public static class LicenseKeyCodec
{
    private const string Prefix = "HA1";

    /// <summary>A well-formed, correctly signed HA1 key.</summary>
    public sealed class ParsedKey
    {
        public string KeyId { get; set; } = "";
        public LicenseDuration Duration { get; set; }
        /// <summary>Empty = the key may activate on any one PC.</summary>
        public string BoundHwid { get; set; } = "";
        /// <summary>Normalised key (trimmed, upper case).</summary>
        public string KeyString { get; set; } = "";
    }

    /// <summary>A new key of this tier with a random key id.</summary>
    public static string Generate(LicenseDuration duration)
    {
        var keyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        var code = LicenseDurationInfo.Code(duration);
        return $"{Prefix}-{keyId}-{code}-{Sign(keyId, code)}";
    }

    /// <summary>Reads an HA1 key; false with a message for anything malformed or wrongly signed.</summary>
    public static bool TryParse(string key, out ParsedKey? parsed, out string? error)
    {
        parsed = null;
        var normal = (key ?? "").Trim().ToUpperInvariant();
        var parts = normal.Split('-');
        if (normal.Length == 0)
            error = "License key is empty.";
        else if (parts[0] != Prefix)
            error = "Not an HA1 license key.";
        else if (parts.Length != 4 || parts[1].Length == 0)
            error = "Malformed HA1 license key.";
        else if (!LicenseDurationInfo.TryFromCode(parts[2], out var duration))
            error = "Unknown license type code: " + parts[2];
        else if (parts[3] != Sign(parts[1], parts[2]))
            error = "Invalid license key (signature mismatch).";
        else
        {
            parsed = new ParsedKey { KeyId = parts[1], Duration = duration, KeyString = normal };
            error = null;
        }
        return parsed != null;
    }

    private static string Sign(string keyId, string code) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey),
            Encoding.UTF8.GetBytes($"{Prefix}|{keyId}|{code}")), 0, 8);
}
