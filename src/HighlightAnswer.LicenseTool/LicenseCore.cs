using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HighlightAnswer.LicenseCore;

// ---------------------------------------------------------------------------
// Duration tiers
// ---------------------------------------------------------------------------
public static class LicenseDurationInfo
{
    public const int TrialTextPerDay = 40;
    public const int TrialGeoPerDay = 15;
    public const int TrialNotesChunksPerDay = 80;

    /// <summary>Key type code.</summary>
    public static string Code(LicenseDuration d) => d switch
    {
        LicenseDuration.Day      => "D",
        LicenseDuration.Week     => "W",
        LicenseDuration.Month    => "M",
        LicenseDuration.Lifetime => "L",
        LicenseDuration.FreeWeek => "F",
        LicenseDuration.Promotion => "P",
        LicenseDuration.Trial => "T",
        LicenseDuration.ChromeLifetime => "C",
        _ => "M"
    };

    public static LicenseDuration FromCode(string code)
    {
        // A null code becomes "". Input is trimmed and upper-cased, and several aliases are
        // accepted, but Code always emits a single letter.
        return (code ?? "").Trim().ToUpperInvariant() switch
        {
            "D" => LicenseDuration.Day,
            "W" => LicenseDuration.Week,
            "M" => LicenseDuration.Month,
            "L" => LicenseDuration.Lifetime,
            "1WF" or "FW" or "FREE" or "FREEWEEK" or "F" => LicenseDuration.FreeWeek,
            "PROMO" or "PROMOTION" or "P" => LicenseDuration.Promotion,
            "3D" or "3DAY" or "TRIAL" or "T" => LicenseDuration.Trial,
            "CHROME" or "CHROME_LIFETIME" or "C" => LicenseDuration.ChromeLifetime,
            _ => throw new ArgumentException("Unknown license type code: " + code)
        };
    }

    public static bool TryFromCode(string code, out LicenseDuration duration)
    {
        // On failure the result is Month, the same as Code's fallback "M".
        try { duration = FromCode(code ?? ""); return true; }
        catch { duration = LicenseDuration.Month; return false; }
    }

    public static string DisplayName(LicenseDuration d) => d switch
    {
        LicenseDuration.Day      => "1 Day",
        LicenseDuration.Week     => "1 Week",
        LicenseDuration.Month    => "1 Month",
        LicenseDuration.Lifetime => "Lifetime",
        LicenseDuration.FreeWeek => "1WF Key",
        LicenseDuration.Promotion => "Promotion",
        LicenseDuration.Trial => "3-Day Trial",
        LicenseDuration.ChromeLifetime => "Chrome $20",
        _ => d.ToString()
    };

    public static bool IsChromeOnly(LicenseDuration d) => d == LicenseDuration.ChromeLifetime;

    public static bool IsChromeOnlyCode(string code) =>
        TryFromCode(code, out var d) && IsChromeOnly(d);

    public static bool IsTrial(LicenseDuration d) => d == LicenseDuration.Trial;

    public static bool IsTrialCode(string code) =>
        TryFromCode(code, out var d) && IsTrial(d);

    public static readonly DateTimeOffset PromotionEndsUtc = new(2026, 9, 22, 23, 59, 59, TimeSpan.Zero);

    /// <summary>Validity window from activation; null = lifetime (no expiry).</summary>
    public static TimeSpan? Validity(LicenseDuration d) => d switch
    {
        LicenseDuration.Day      => TimeSpan.FromDays(1),
        LicenseDuration.Week     => TimeSpan.FromDays(7),
        LicenseDuration.FreeWeek => TimeSpan.FromDays(7),
        LicenseDuration.Trial    => TimeSpan.FromDays(3),
        LicenseDuration.Month    => TimeSpan.FromDays(30),
        LicenseDuration.Lifetime => null,
        LicenseDuration.ChromeLifetime => null,
        LicenseDuration.Promotion => PromotionEndsUtc > DateTimeOffset.UtcNow
            ? PromotionEndsUtc - DateTimeOffset.UtcNow
            : TimeSpan.Zero,
        _                        => TimeSpan.FromDays(30)
    };

    public static bool IsFreeWeekPromo(LicenseDuration d) => d == LicenseDuration.FreeWeek;

    public static bool IsFreeWeekPromoCode(string code) =>
        TryFromCode(code, out var d) && IsFreeWeekPromo(d);
}

// ---------------------------------------------------------------------------
// Local license file
// ---------------------------------------------------------------------------
public sealed class LocalLicense
{
    public const string ClockRollbackMessage =
        "The system clock is set too far behind this license. Set Windows date and time to the current time, then open ScreenAnswer again.";
    internal static string? LicensePathOverride;
    internal static string? ClockSealPathOverride;
    public string KeyId { get; set; } = "";
    public string DurationCode { get; set; } = "M";
    public string Hwid { get; set; } = "";
    public DateTimeOffset ActivatedUtc { get; set; }
    public DateTimeOffset? ExpiresUtc { get; set; }   // null = lifetime
    public DateTimeOffset HighWaterUtc { get; set; }
    public long LastTick64 { get; set; }
    public string KeyFingerprint { get; set; } = "";  // first 8 bytes hex of SHA256(keyString)
    public string Signature { get; set; } = "";
    /// <summary>Unverified Discord linkage for promotion key bind (SignDesk). Not used for app license checks.</summary>
    public string DiscordUserId { get; set; } = "";
    /// <summary>
    /// Newest time this machine confirmed the license online. Unset = none yet (an upgrade / fresh install
    /// before the first check); seeded on the next check.
    /// </summary>
    public DateTimeOffset LastOnlineOkUtc { get; set; }
    /// <summary>HMAC seal over (KeyId | Hwid | online | unix time) of LastOnlineOkUtc. Empty on older
    /// license files.</summary>
    public string OnlineOkSeal { get; set; } = "";

    public LocalLicense() { }

    [JsonIgnore] public bool IsLifetime => ExpiresUtc == null;
    /// <summary>
    /// This uses trusted time, so moving the clock back does not undo an expiry.
    /// </summary>
    [JsonIgnore] public bool IsExpired => ExpiresUtc != null && TrustedNowUtc() > ExpiresUtc.Value;

    // Forward-only skew allowed (5 min). Backward by more than this window is treated as a rollback.
    public static readonly TimeSpan ClockRollbackGrace = TimeSpan.FromMinutes(5);

    // Answers stay OFF once LastOnlineOkUtc is older than this (see AnswersBlockedOffline).
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
    public const string OfflineGraceMessage =
        "Please connect to the internet to verify your license. Answering stays off until ScreenAnswer can reach its license server.";

    /// <summary>Guards the read-modify-write of license.json and clock-seal.json.</summary>
    private static readonly object FileGate = new();

    /// <summary>
    /// The license and the seal live in separate folders (roaming and local AppData). Deleting one
    /// leaves the other in place.
    /// </summary>
    public static string LicensePath =>
        LicensePathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "HighlightAnswerLicensed", "license.json");

    public static string ClockSealPath =>
        ClockSealPathOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HighlightAnswerLicensed", "clock-seal.json");

    public static LocalLicense CreateFromKey(LicenseKeyCodec.ParsedKey key, string? hwidOverride = null)
    {
        // hwidOverride lets callers capture the activation-time HWID exactly once,
        // so a re-derive inside activate cannot diverge from the bound value.
        var hwid = (hwidOverride ?? HighlightAnswer.LicenseCore.Hwid.Get()).Trim().ToUpperInvariant();
        // An empty BoundHwid means the key is not tied to any PC.
        if (!string.IsNullOrEmpty(key.BoundHwid) && !string.Equals(key.BoundHwid, hwid, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This key is locked to a different PC (HWID mismatch).");

        // Retired key (deleted/revoked by the seller) — refused at activation too, not just validation.
        if (RevocationList.IsRevoked(key.KeyId))
            throw new InvalidOperationException(
                "This key has been deleted/revoked by the seller and no longer works.");

        var now = DateTimeOffset.UtcNow;
        TimeSpan? v = LicenseDurationInfo.Validity(key.Duration);
        // A null validity means lifetime, with no expiry. Promotion's validity is the time left
        // until PromotionEndsUtc, measured now. After that moment it is zero, so the license
        // expires at activation.
        DateTimeOffset? expires = v.HasValue ? now + v.Value : null;
        var lic = new LocalLicense
        {
            KeyId = key.KeyId,
            DurationCode = LicenseDurationInfo.Code(key.Duration),
            Hwid = hwid,
            ActivatedUtc = now,
            ExpiresUtc = expires,
            HighWaterUtc = now,
            LastTick64 = Environment.TickCount64,
            KeyFingerprint = Fingerprint(key.KeyString),
        };
        lic.Signature = lic.ComputeSignature();
        return lic;
    }

    /// <summary>Effective "now" = max(system now, high-water mark). Never goes backward (offline).</summary>
    public DateTimeOffset TrustedNowUtc()
    {
        var now = DateTimeOffset.UtcNow;
        // The later of the system clock and the stored high water, so a clock set back never
        // lowers "now".
        return now > HighWaterUtc ? now : HighWaterUtc;
    }

    public string ComputeSignature()
    {
        // Sign with high-water when present so online validation can raise high-water without breaking the seal.
        var stableTime = HighWaterUtc == default ? ActivatedUtc : HighWaterUtc;
        // Changing the fields or their order here invalidates every saved signature. Older files
        // verify only through ComputeSignatureLegacy.
        var payload = $"{KeyId}|{DurationCode}|{Hwid}|{ActivatedUtc.ToUnixTimeSeconds()}|{ExpiresUtc?.ToUnixTimeSeconds().ToString() ?? "L"}|{KeyFingerprint}|{stableTime.ToUnixTimeSeconds()}";
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey),
            Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>Older payload without the stable-time suffix, so existing license.json files still verify.</summary>
    public string ComputeSignatureLegacy()
    {
        var payload = $"{KeyId}|{DurationCode}|{Hwid}|{ActivatedUtc.ToUnixTimeSeconds()}|{ExpiresUtc?.ToUnixTimeSeconds().ToString() ?? "L"}|{KeyFingerprint}";
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey),
            Encoding.UTF8.GetBytes(payload)));
    }

    public bool VerifySignature()
    {
        if (string.Equals(Signature, ComputeSignature(), StringComparison.OrdinalIgnoreCase))
            return true;
        // Legacy sign: one-way stamp so future writes use the new payload (no reactivation).
        if (string.Equals(Signature, ComputeSignatureLegacy(), StringComparison.OrdinalIgnoreCase))
        {
            // The legacy payload has no high water, so one is seeded here: the later of the
            // current time and the activation time, and never earlier than activation.
            if (HighWaterUtc == default || HighWaterUtc < ActivatedUtc)
                HighWaterUtc = DateTimeOffset.UtcNow > ActivatedUtc ? DateTimeOffset.UtcNow : ActivatedUtc;
            LastTick64 = Environment.TickCount64;
            Signature = ComputeSignature();
            // A failed save is ignored. The upgrade still applies in memory and is retried on the
            // next legacy load.
            try { Save(); } catch { }
            return true;
        }
        return false;
    }

    public static string Fingerprint(string keyString)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(keyString.Trim()));
        // The first 8 bytes of the hash give 16 hex characters.
        return Convert.ToHexString(bytes.AsSpan(0, 8));
    }

    public void Save()
    {
        lock (FileGate)
        {
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            AtomicFile.WriteAllText(LicensePath, json);
            // The clock seal is written only after the license.
            try { WriteClockSeal(); } catch { }
        }
    }

    public static LocalLicense? Load()
    {
        lock (FileGate)
        {
            try
            {
                if (!File.Exists(LicensePath)) return null;
                var json = AtomicFile.ReadAllText(LicensePath);
                return JsonSerializer.Deserialize<LocalLicense>(json);
            }
            catch { return null; }
        }
    }

    public static void Clear()
    {
        lock (FileGate)
        {
            try { AtomicFile.DeleteIfExists(LicensePath); } catch { }
            try { AtomicFile.DeleteIfExists(ClockSealPath); } catch { }
        }
    }

    /// <summary>
    /// Advance the trusted high-water clock and enforce validity. Must be called for every license check.
    /// Returns null on OK, or a failure message.
    /// </summary>
    public string? AdvanceClockAndValidate()
    {
        var systemNow = DateTimeOffset.UtcNow;
        long tick = Environment.TickCount64;

        if (HighWaterUtc == default)
            HighWaterUtc = ActivatedUtc == default ? systemNow : ActivatedUtc;

        // Cross-seed the high water from the clock seal BEFORE the rollback check.
        try
        {
            var seal = ReadClockSealHighWater();
            if (seal.HasValue && seal.Value > HighWaterUtc) HighWaterUtc = seal.Value;
        }
        catch { }

        // This check runs only after the seal has been merged in, so a license.json restored with
        // an older high water is still caught by the newer value in clock-seal.json.
        if (systemNow + ClockRollbackGrace < HighWaterUtc)
            return ClockRollbackMessage;

        var priorHwHigh = HighWaterUtc;
        var hw = priorHwHigh;
        // TickCount64 restarts at boot, so a tick below LastTick64 means a reboot and adds
        // nothing. A LastTick64 of 0 means there is no baseline yet.
        if (LastTick64 > 0 && tick >= LastTick64)
        {
            var delta = tick - LastTick64;
            if (delta > 0)
            {
                // Tick progress is capped at 6 hours per call. For example, if 10 hours of ticks
                // have passed since the last check, the high water moves forward by only 6 hours;
                // any further advance has to come from the system clock.
                delta = Math.Min(delta, (long)TimeSpan.FromHours(6).TotalMilliseconds);
                var tickClock = HighWaterUtc.AddMilliseconds(delta);
                if (tickClock > hw) hw = tickClock;
            }
        }

        // A system clock ahead of the tick estimate always wins, so the high water reflects
        // whichever source is later.
        if (systemNow > hw) hw = systemNow;
        HighWaterUtc = hw;
        LastTick64 = tick;

        // This is checked against the activation time as well, because the high-water test above
        // only covers the merged high water.
        if (systemNow + ClockRollbackGrace < ActivatedUtc)
            return ClockRollbackMessage;

        if (ExpiresUtc.HasValue && HighWaterUtc > ExpiresUtc.Value)
            return $"License expired on {ExpiresUtc:u} UTC.";

        // HighWaterUtc is part of the signed payload, so the in-memory signature must be
        // recomputed on every advance. Otherwise VerifySignature would fail on the next save.
        Signature = ComputeSignature();

        // The file is written only when the high water moved at least 5 minutes, to limit disk
        // writes. A smaller advance stays in memory only; the file keeps its older high water and
        // its matching signature.
        if (hw - priorHwHigh >= TimeSpan.FromMinutes(5))
        {
            try { Save(); }
            catch { }
        }

        return null;
    }

    /// <summary>
    /// Stamp LastOnlineOkUtc = server-now and persist the local clock seal.
    /// </summary>
    public static void StampOnlineOk(string keyId, DateTimeOffset? serverNow)
    {
        if (string.IsNullOrWhiteSpace(keyId)) return;
        LocalLicense? lic;
        try { lic = Load(); }
        catch { return; }
        if (lic == null || !string.Equals(lic.KeyId, keyId, StringComparison.OrdinalIgnoreCase)) return;

        var when = serverNow ?? DateTimeOffset.UtcNow;
        // A server time equal to the default value is treated as missing.
        if (when == default) when = DateTimeOffset.UtcNow;
        // One-way advance: a late-arriving older stamp never overwrites a newer one.
        if (lic.OnlineStampValid() && when < lic.LastOnlineOkUtc) when = lic.LastOnlineOkUtc;
        lic.LastOnlineOkUtc = when;
        lic.OnlineOkSeal = lic.ComputeOnlineSeal(when);
        // A stamped-ok is also trusted time progress (a future server clock bumps the high water too).
        if (when > lic.HighWaterUtc) lic.HighWaterUtc = when;
        lic.LastTick64 = Environment.TickCount64;
        lic.Signature = lic.ComputeSignature();
        try { lic.Save(); }
        catch { }
    }

    /// <summary>
    /// True when the online stamp or clock seal is present but unreadable or tampered, or the newest
    /// confirmation is older than <see cref="OfflineGrace"/>. With no stamp yet, one is seeded and
    /// answering stays allowed.
    /// </summary>
    public static bool AnswersBlockedOffline()
    {
        LocalLicense? lic;
        try { lic = Load(); }
        catch { return false; }
        if (lic == null) return false;

        var look = lic.InspectOnlineStamp();
        if (look.Tampered) return true;
        if (!look.Stamp.HasValue)
        {
            // The first check with no stamp seeds one at the trusted time and allows answering.
            // The grace period counts from then.
            StampOnlineOk(lic.KeyId, lic.TrustedNowUtc());
            return false;
        }
        // For example, with the last confirmation 8 days before the trusted time, 8 days is more
        // than the 7-day grace, so answering is blocked.
        return lic.TrustedNowUtc() - look.Stamp.Value > OfflineGrace;
    }

    internal bool OnlineStampValid()
    {
        if (LastOnlineOkUtc == default || string.IsNullOrEmpty(OnlineOkSeal)) return false;
        return string.Equals(OnlineOkSeal, ComputeOnlineSeal(LastOnlineOkUtc), StringComparison.OrdinalIgnoreCase);
    }

    internal string ComputeOnlineSeal(DateTimeOffset when)
    {
        var payload = $"{KeyId}|{Hwid}|online|{when.ToUnixTimeSeconds()}";
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey),
            Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Newest of the signed online stamp and the clock seal's online stamp. An UNREADABLE stamp (file
    /// present, signature invalid) does NOT count — that fails closed as tampered.
    /// </summary>
    private StampLook InspectOnlineStamp()
    {
        DateTimeOffset? signed = null;
        var signedTampered = false;
        // Both the stamp and its seal being unset means no stamp yet, not tampering.
        if (LastOnlineOkUtc != default || !string.IsNullOrEmpty(OnlineOkSeal))
        {
            if (OnlineStampValid()) signed = LastOnlineOkUtc;
            else signedTampered = true;
        }

        DateTimeOffset? seal = null;
        var sealTampered = false;
        if (File.Exists(ClockSealPath))
        {
            if (TryReadClockSeal(out _, out var stamp, out var known))
            {
                // An online time of 0 means the seal holds no online confirmation.
                if (known && stamp > 0) seal = DateTimeOffset.FromUnixTimeSeconds(stamp);
            }
            else sealTampered = true; // file present but unreadable/foreign
        }
        var stamp2 = signed;
        // The later of the two sources wins. A valid stamp from either source hides tampering in
        // the other.
        if (seal.HasValue && (stamp2 == null || seal.Value > stamp2)) stamp2 = seal;
        if (stamp2 != null) return new StampLook { Stamp = stamp2 };
        // Tampering is reported only when neither source produced a stamp.
        if (signedTampered || sealTampered)
            return new StampLook { Tampered = true };
        // The default value has Stamp null and Tampered false, which the caller treats as "seed a
        // stamp".
        return default;
    }

    private readonly struct StampLook
    {
        public DateTimeOffset? Stamp { get; init; }
        public bool Tampered { get; init; }
    }

    /// <summary>Copy server-authoritative fields locally. Called only after a server 200.</summary>
    public void ApplyServerTime(DateTimeOffset serverUtc, DateTimeOffset? serverExpires)
    {
        // A null server expiry keeps the local ExpiresUtc unchanged.
        if (serverExpires.HasValue)
            ExpiresUtc = serverExpires;
        // The high water moves forward only.
        if (serverUtc > HighWaterUtc)
            HighWaterUtc = serverUtc;
        LastTick64 = Environment.TickCount64;
        Signature = ComputeSignature();
        try { Save(); }
        catch { }
    }

    // ---- verification (no network) ----
    public static LicenseCheckResult CheckCurrentMachine()
    {
        // Load, Save and Clear take FileGate again on this thread. Monitor locks are reentrant, so
        // this nesting is allowed.
        lock (FileGate) return CheckCurrentMachineUnlocked();
    }

    private static LicenseCheckResult CheckCurrentMachineUnlocked()
    {
        var hwid = HighlightAnswer.LicenseCore.Hwid.Get();
        var lic = Load();
        if (lic == null) return LicenseCheckResult.Fail("No license activated on this PC.", hwid);
        // Order matters: signature, then revocation, then HWID, then clock. A revoked key is
        // cleared only after its file has verified.
        if (!lic.VerifySignature()) return LicenseCheckResult.Fail("License file was tampered with.", hwid);

        // A key deleted/revoked by the seller leaves a signature-valid license on disk: refuse and clear it now.
        if (RevocationList.IsRevoked(lic.KeyId))
        {
            // Both license.json and the clock seal are deleted, so the next check reports that no
            // license is activated.
            Clear();
            return LicenseCheckResult.Fail(
                "This license key was deleted/revoked by the seller and no longer works.", hwid);
        }

        // Hwid.Get() is not normalized here; the comparison ignores case to match the upper-cased
        // stored value.
        if (!string.Equals(lic.Hwid, hwid, StringComparison.OrdinalIgnoreCase))
            return LicenseCheckResult.Fail("License is bound to a different PC (HWID mismatch). Keys cannot be shared.", hwid);

        var err = lic.AdvanceClockAndValidate();
        if (err != null)
            return LicenseCheckResult.Fail(err, hwid);

        return LicenseCheckResult.Ok(lic, hwid);
    }

    private void WriteClockSeal()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClockSealPath)!);
        var s = HighWaterUtc == default ? ActivatedUtc : HighWaterUtc;
        var existing = TryReadClockSeal(out _, out var existingStamp, out _);
        // TryReadClockSeal also fails for a seal with a different KeyId or Hwid. Such a file is
        // kept as it is unless this license has a valid online stamp.
        if (!existing && File.Exists(ClockSealPath) && !OnlineStampValid())
            return; // unreadable/foreign file — never clobber
        var onlineUnix = 0L;
        if (OnlineStampValid())
            onlineUnix = LastOnlineOkUtc.ToUnixTimeSeconds();
        else if (existing && existingStamp > 0)
            onlineUnix = existingStamp;
        // This must match the 4-field pattern checked in TryReadClockSeal:
        // KeyId|Hwid|highWaterUnix|onlineUnix.
        var payload = $"{KeyId}|{Hwid}|{s.ToUnixTimeSeconds()}|{onlineUnix}";
        var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey),
            Encoding.UTF8.GetBytes(payload)));
        var stampJson = JsonSerializer.Serialize(new ClockSeal
        {
            KeyId = KeyId, Hwid = Hwid, HighWaterUnix = s.ToUnixTimeSeconds(),
            OnlineOkUnix = onlineUnix, Signature = sig
        });
        AtomicFile.WriteAllText(ClockSealPath, stampJson);
    }

    private DateTimeOffset? ReadClockSealHighWater()
    {
        if (!TryReadClockSeal(out var highWater, out _, out _)) return null;
        // A zero or negative value counts as no high water.
        return highWater <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(highWater);
    }

    /// <summary>Reads a HWID/key-matched clock seal; supports the current 4-field payload plus legacy 3-field files.</summary>
    private bool TryReadClockSeal(out long highWaterUnix, out long onlineOkUnix, out bool onlineKnown)
    {
        highWaterUnix = 0;
        onlineOkUnix = 0;
        onlineKnown = false;
        try
        {
            if (!File.Exists(ClockSealPath)) return false;
            var json = AtomicFile.ReadAllText(ClockSealPath);
            var stamp = JsonSerializer.Deserialize<ClockSeal>(json);
            if (stamp == null) return false;
            if (!string.Equals(stamp.KeyId, KeyId, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(stamp.Hwid, Hwid, StringComparison.OrdinalIgnoreCase)) return false;
            byte[] key = Encoding.UTF8.GetBytes(LicenseSecrets.MasterHmacKey);
            string Sig(string p) => Convert.ToHexString(
                HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(p)));
            bool Match(string p) => string.Equals(Sig(p), stamp.Signature, StringComparison.OrdinalIgnoreCase);

            // The current 4-field payload is tried first. A legacy 3-field seal yields a high
            // water but leaves onlineKnown false, so it never supplies an online stamp.
            if (Match($"{stamp.KeyId}|{stamp.Hwid}|{stamp.HighWaterUnix}|{stamp.OnlineOkUnix}"))
            {
                highWaterUnix = stamp.HighWaterUnix;
                onlineOkUnix = stamp.OnlineOkUnix;
                onlineKnown = true;
                return true;
            }
            if (Match($"{stamp.KeyId}|{stamp.Hwid}|{stamp.HighWaterUnix}"))
            {
                highWaterUnix = stamp.HighWaterUnix;
                return true;
            }
        }
        catch { }
        return false;
    }

    private sealed class ClockSeal
    {
        public string KeyId { get; set; } = "";
        public string Hwid { get; set; } = "";
        public long HighWaterUnix { get; set; }
        public long OnlineOkUnix { get; set; }  // absent in 3-field seals
        public string Signature { get; set; } = "";
    }
}

// ---------------------------------------------------------------------------
// Result
// ---------------------------------------------------------------------------
public sealed class LicenseCheckResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public LocalLicense? License { get; init; }
    public string Hwid { get; init; } = "";
    public static LicenseCheckResult Ok(LocalLicense lic, string hwid) =>
        new() { Success = true, Message = lic.IsLifetime ? "Lifetime license active." : $"Licensed until {lic.ExpiresUtc:u} UTC.", License = lic, Hwid = hwid };
    public static LicenseCheckResult Fail(string msg, string hwid) =>
        new() { Success = false, Message = msg, Hwid = hwid };
}
