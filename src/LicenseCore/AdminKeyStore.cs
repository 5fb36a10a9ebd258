using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HighlightAnswer.LicenseCore;

/// <summary>
/// Local key database kept by the admin (keys-db.json next to the EXE).</summary>
public sealed class AdminKeyStore
{
    public List<StoredKey> Keys { get; set; } = new();

    /// <summary>Revoked / deleted key ids — published via RevocationList so copies stop working.</summary>
    public List<string> RevokedKeyIds { get; set; } = new();

    public List<FreeWeekHwidEntry> FreeWeekUsedHwids { get; set; } = new();

    public static string StorePath
    {
        get
        {
            try
            {
                // The executable's folder is preferred so the database sits next to the EXE.
                // AppContext.BaseDirectory is used when the path is unavailable or throws.
                var proc = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(proc))
                {
                    var dir = Path.GetDirectoryName(proc);
                    if (!string.IsNullOrEmpty(dir))
                        return Path.Combine(dir, "keys-db.json");
                }
            }
            catch { }
            return Path.Combine(AppContext.BaseDirectory, "keys-db.json");
        }
    }

    public static AdminKeyStore Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var json = File.ReadAllText(StorePath);
                // Deserialize returns null for JSON "null". That case, a missing file, and a read
                // or parse failure all yield an empty store, and callers cannot tell them apart.
                return JsonSerializer.Deserialize<AdminKeyStore>(json) ?? new AdminKeyStore();
            }
        }
        catch { }
        return new AdminKeyStore();
    }

    public void Save()
    {
        // The kill list is rebuilt before serialising so that the file and the published list hold
        // the same ids. It is published only after the write succeeds.
        SyncRevokedIds();
        // StorePath is always a Combine of a folder and a file name, so GetDirectoryName does not
        // return null here.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        AtomicFile.WriteAllText(StorePath, json);
        RevocationList.PublishAll(RevokedKeyIds);
    }

    /// <summary>Flush the kill list and the database to disk.</summary>
    public void PublishRevocation() => Save();

    private void SyncRevokedIds()
    {
        // The result is the union of the stored kill list and every Revoked or Deleted row,
        // upper-cased, de-duplicated and sorted. Ids of rows removed from Keys stay dead because
        // they remain in the list.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in RevokedKeyIds)
            if (!string.IsNullOrWhiteSpace(id))
                set.Add(id.Trim().ToUpperInvariant());
        foreach (var k in Keys.Where(k => k.Status == KeyStatus.Revoked || k.Status == KeyStatus.Deleted))
            set.Add(k.KeyId.ToUpperInvariant());
        RevokedKeyIds = set.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public StoredKey AddNew(LicenseDuration duration, string? customer = null, string? notes = null, string? bulkFileNumber = null)
    {
        var key = LicenseKeyCodec.Generate(duration);
        // The generated key is parsed back to get its KeyId, which is the id stored and checked
        // against the kill list.
        if (!LicenseKeyCodec.TryParse(key, out var parsed, out _) || parsed == null)
            throw new InvalidOperationException("Failed to generate key.");

        // A collision throws instead of retrying, so the caller has to call again.
        if (IsDead(parsed.KeyId))
            throw new InvalidOperationException("Generated key id collides with a revoked id — try again.");

        var row = new StoredKey
        {
            KeyId = parsed.KeyId,
            DurationCode = LicenseDurationInfo.Code(duration),
            KeyString = key,
            CreatedUtc = DateTimeOffset.UtcNow,
            BoundHwid = "",
            Status = KeyStatus.Unused,
            Customer = customer ?? "",
            Notes = notes ?? "",
            BulkFileNumber = NormalizeBulkFileNumber(bulkFileNumber),
        };
        Keys.Insert(0, row);
        Save();
        return row;
    }

    /// <summary>Save an existing HA1 key so its ID is NOT revoked by delete/sync.</summary>
    public StoredKey ImportExistingHa1(string keyString, LicenseDuration duration, string? customer = null, string? notes = null)
    {
        keyString = (keyString ?? "").Trim();
        if (!LicenseKeyCodec.TryParse(keyString, out var parsed, out var err) || parsed == null)
            throw new ArgumentException(err ?? "Invalid HA1 key.");

        var existing = FindByKeyId(parsed.KeyId);
        if (existing != null)
        {
            // The same placeholder test as in MergeCloudState. A real key string already stored is
            // never overwritten, while a placeholder row gains the real key.
            if (string.IsNullOrWhiteSpace(existing.KeyString) || existing.KeyString.Contains("portal", StringComparison.OrdinalIgnoreCase)
                || existing.KeyString.Contains("cloud", StringComparison.OrdinalIgnoreCase)
                || existing.KeyString.Contains("remotely", StringComparison.OrdinalIgnoreCase))
                existing.KeyString = keyString;
            // Customer and notes only fill blanks on an existing row. The duration is always
            // replaced by the caller's value.
            if (!string.IsNullOrWhiteSpace(customer) && string.IsNullOrWhiteSpace(existing.Customer))
                existing.Customer = customer;
            if (!string.IsNullOrWhiteSpace(notes) && string.IsNullOrWhiteSpace(existing.Notes))
                existing.Notes = notes;
            existing.DurationCode = LicenseDurationInfo.Code(duration);
            Save();
            return existing;
        }

        if (IsDead(parsed.KeyId))
            throw new InvalidOperationException("Key id is revoked/deleted.");

        var row = new StoredKey
        {
            KeyId = parsed.KeyId,
            DurationCode = LicenseDurationInfo.Code(duration),
            KeyString = keyString,
            CreatedUtc = DateTimeOffset.UtcNow,
            BoundHwid = "",
            Status = KeyStatus.Unused,
            Customer = customer ?? "",
            Notes = notes ?? "",
        };
        Keys.Insert(0, row);
        Save();
        return row;
    }

    /// <summary>Next Bulk File Number (001, 002, …).</summary>
    public string NextBulkFileNumber()
    {
        var max = 0;
        foreach (var k in Keys)
        {
            if (string.IsNullOrWhiteSpace(k.BulkFileNumber)) continue;
            if (int.TryParse(k.BulkFileNumber.Trim(), out var n) && n > max)
                max = n;
        }

        // Only numeric bulk numbers count toward the maximum, and the result is padded to at least
        // 3 digits. For example, max 7 gives "008" and max 999 gives "1000".
        return (max + 1).ToString().PadLeft(Math.Max(3, (max + 1).ToString().Length), '0');
    }

    public static string NormalizeBulkFileNumber(string? raw)
    {
        raw = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return "";
        if (int.TryParse(raw, out var n) && n >= 0)
            return n.ToString().PadLeft(Math.Max(3, n.ToString().Length), '0');
        return raw.ToUpperInvariant();
    }

    /// <summary>Batch-generate unique keys; each row gets the same Bulk File Number / revoke file id.</summary>
    public List<StoredKey> AddBulk(
        int count,
        LicenseDuration duration,
        string bulkFileNumber,
        string? customer = null,
        string? notes = null)
    {
        if (count is < 1 or > 5000)
            throw new ArgumentOutOfRangeException(nameof(count), "Bulk count must be 1–5000.");

        var fileNo = NormalizeBulkFileNumber(bulkFileNumber);
        if (string.IsNullOrEmpty(fileNo))
            throw new ArgumentException("Bulk file number is required.");

        // This "bulk #007" form in Notes is what RevokeBulkAsync matches on rows without a
        // BulkFileNumber. For example, notes "promo" with file "007" gives "promo | bulk #007".
        var bulkNote = string.IsNullOrWhiteSpace(notes)
            ? "bulk #" + fileNo
            : notes.Trim() + " | bulk #" + fileNo;

        var created = new List<StoredKey>(count);
        var guard = 0;
        while (created.Count < count)
        {
            // Up to ten generation attempts are made per requested key, so 500 keys allow 5000
            // tries. On a throw, rows already inserted stay in Keys in memory, and this method
            // does not save them.
            if (++guard > count * 10)
                throw new InvalidOperationException($"Could not generate {count} unique keys.");

            var key = LicenseKeyCodec.Generate(duration);
            if (!LicenseKeyCodec.TryParse(key, out var parsed, out _) || parsed == null)
                continue;
            if (IsDead(parsed.KeyId) || FindByKeyId(parsed.KeyId) != null)
                continue;
            if (created.Any(c => string.Equals(c.KeyId, parsed.KeyId, StringComparison.OrdinalIgnoreCase)))
                continue;

            var row = new StoredKey
            {
                KeyId = parsed.KeyId,
                DurationCode = LicenseDurationInfo.Code(duration),
                KeyString = key,
                CreatedUtc = DateTimeOffset.UtcNow,
                BoundHwid = "",
                Status = KeyStatus.Unused,
                Customer = customer ?? "",
                Notes = bulkNote,
                BulkFileNumber = fileNo,
            };
            Keys.Insert(0, row);
            created.Add(row);
        }

        Save();
        return created;
    }

    public async Task<(int Killed, string? CloudError)> RevokeBulkAsync(
        string? bulkFileNumber,
        string? cloudUrl = null,
        string? cloudSecret = null,
        CancellationToken ct = default)
    {
        // Normalising lets "7" find rows stored as "007". Empty input matches nothing and returns
        // without saving.
        var fileNo = NormalizeBulkFileNumber(bulkFileNumber);
        if (string.IsNullOrEmpty(fileNo))
            return (0, null);

        var ids = Keys
            .Where(k =>
                string.Equals(NormalizeBulkFileNumber(k.BulkFileNumber), fileNo, StringComparison.OrdinalIgnoreCase) ||
                // Notes name the batch only on rows from before BulkFileNumber ("bulk #100" is also in "bulk #1000").
                string.IsNullOrWhiteSpace(k.BulkFileNumber) && (
                (k.Notes ?? "").Contains("bulk #" + fileNo, StringComparison.OrdinalIgnoreCase) ||
                (k.Notes ?? "").Contains("bulk#" + fileNo, StringComparison.OrdinalIgnoreCase)))
            .Select(k => k.KeyId.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (ids.Count == 0)
            return (0, null);

        // Ids are killed and their rows removed, then saved and published, before any cloud call.
        // The local kill therefore holds even if every remote call fails.
        foreach (var id in ids)
        {
            if (!RevokedKeyIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                RevokedKeyIds.Add(id);
            Keys.RemoveAll(k => string.Equals(k.KeyId, id, StringComparison.OrdinalIgnoreCase));
        }

        Save();

        var url = (cloudUrl ?? "").Trim();
        var secret = (cloudSecret ?? "").Trim();
        // Settings are read only when either value is missing, and then both values are replaced
        // from settings.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
        {
            try
            {
                var settings = AdminSettings.Load();
                url = settings.CloudApiUrl.Trim();
                secret = settings.CloudApiSecret.Trim();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
            return (ids.Count, "Keys killed locally, but Cloud is not configured — remote customers will not be kicked.");

        // A failing id does not stop the loop. Only the last error is returned, and the count is
        // the number killed locally.
        string? lastErr = null;
        foreach (var id in ids)
        {
            var err = await CloudLicenseApi.RevokeAsync(id, url, secret, ct).ConfigureAwait(false);
            if (err != null) lastErr = err;
            var portalRevErr = await CloudLicenseApi.RevokePortalLicenseAsync(id, "https://license-portal.example", secret, ct, null).ConfigureAwait(false);
            if (portalRevErr != null) lastErr = portalRevErr;
        }

        var pushErr = await CloudLicenseApi.PushAdminStateAsync(this, url, secret, ct).ConfigureAwait(false);
        if (pushErr != null) lastErr = pushErr;
        return (ids.Count, lastErr);
    }

    public int RevokeBulk(string? bulkFileNumber)
    {
        // Blocks the calling thread, and always takes the cloud URL and secret from AdminSettings.
        var (n, _) = RevokeBulkAsync(bulkFileNumber).ConfigureAwait(false).GetAwaiter().GetResult();
        return n;
    }

    /// <summary>Keys generated but never activated on a PC.</summary>
    public IEnumerable<StoredKey> UnactivatedKeys() =>
        Keys.Where(k => k.Status == KeyStatus.Unused)
            .OrderByDescending(k => k.CreatedUtc);

    /// <summary>Expired license keys still in the database.</summary>
    public IEnumerable<StoredKey> ExpiredKeys() =>
        Keys.Where(k => k.Status == KeyStatus.Expired)
            .OrderByDescending(k => k.ExpiresUtc ?? k.CreatedUtc);

    /// <summary>Live listing keys — excludes Revoked/Deleted and Expired.</summary>
    public IEnumerable<StoredKey> ActiveListingKeys() =>
        Keys.Where(k => k.Status is not (KeyStatus.Revoked or KeyStatus.Deleted or KeyStatus.Expired))
            .OrderByDescending(k => k.CreatedUtc);

    public bool IsDead(string? keyId)
    {
        // Blank ids are never treated as dead. Otherwise both the kill list and a row's own
        // Revoked or Deleted status count.
        if (string.IsNullOrWhiteSpace(keyId)) return false;
        keyId = keyId.Trim().ToUpperInvariant();
        if (RevokedKeyIds.Any(id => string.Equals(id, keyId, StringComparison.OrdinalIgnoreCase)))
            return true;
        var row = FindByKeyId(keyId);
        return row is { Status: KeyStatus.Revoked or KeyStatus.Deleted };
    }

    /// <summary>
    /// Revoked and Deleted rows are never overwritten, and nothing here moves a row back out of
    /// Expired. Changes are not saved here.
    /// </summary>
    public void RefreshStatuses()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var k in Keys)
        {
            if (k.Status is KeyStatus.Revoked or KeyStatus.Deleted)
                continue;
            if (k.ExpiresUtc.HasValue && now > k.ExpiresUtc.Value)
                k.Status = KeyStatus.Expired;
        }
    }

    /// <summary>
    /// Matching is case-insensitive but does not trim, and the first match wins.
    /// </summary>
    public StoredKey? FindByKeyId(string keyId) =>
        Keys.FirstOrDefault(k => string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Mark a key activated on a PC.</summary>
    public void MarkActivated(string keyId, string hwid)
    {
        var now = DateTimeOffset.UtcNow;
        // Going through ApplyActivationReport applies the kill-list, device-cap and free-week
        // rules. Its error message is discarded.
        ApplyActivationReport(new ActivationReport
        {
            KeyId = keyId,
            Hwid = hwid,
            CustomerName = "",
            ActivatedUtc = now,
            MachineName = "",
            Signature = new LocalLicense { KeyId = keyId, DurationCode = "", Hwid = hwid, ActivatedUtc = now }.ComputeSignature(),
        });
    }

    /// <summary>Apply a signed customer activation report to the local database.</summary>
    public string? ApplyActivationReport(ActivationReport report)
    {
        if (report == null)
            return "Empty report.";
        if (!report.Verify())
            return "Invalid report signature.";

        // The kill-list check runs before any row is created, so a revoked id cannot be re-created
        // by a report.
        if (IsDead(report.KeyId))
            return "Key is revoked/deleted.";

        var row = FindByKeyId(report.KeyId);
        if (row == null)
        {
            // An unknown key is accepted as a new Active row with a placeholder key string. It
            // defaults to "M" when the report has no duration.
            row = new StoredKey
            {
                KeyId = report.KeyId,
                DurationCode = string.IsNullOrWhiteSpace(report.DurationCode) ? "M" : report.DurationCode,
                KeyString = "(activated remotely)",
                CreatedUtc = report.ActivatedUtc,
                Status = KeyStatus.Active,
            };
            Keys.Insert(0, row);
        }

        if (row.Status is KeyStatus.Revoked or KeyStatus.Deleted)
            return "Key is revoked/deleted.";

        var reportHwid = report.Hwid.Trim().ToUpperInvariant();
        // The stored duration wins. The report's duration only fills a row that has none. "M" is
        // used when both are blank.
        var effectiveDuration = string.IsNullOrWhiteSpace(row.DurationCode)
            ? (report.DurationCode ?? "M")
            : row.DurationCode;
        if (string.IsNullOrWhiteSpace(row.DurationCode) && !string.IsNullOrWhiteSpace(report.DurationCode))
            row.DurationCode = report.DurationCode;

        // The free-week check runs before the device-slot check, so a refused HWID never takes a
        // slot.
        if (LicenseDurationInfo.IsFreeWeekPromoCode(effectiveDuration)
            || LicenseDurationInfo.IsFreeWeekPromoCode(report.DurationCode))
        {
            var hwidErr = CheckFreeWeekHwidAllowed(reportHwid, report.KeyId);
            if (hwidErr != null)
                return hwidErr;
        }

        row.AllowedHwids ??= new List<string>();
        var hwids = row.GetDeviceHwids();
        var max = row.EffectiveMaxDevices;
        var already = hwids.Any(h => string.Equals(h, reportHwid, StringComparison.OrdinalIgnoreCase));
        // Re-activation on an HWID already in the list is always allowed. A new HWID is refused
        // once the list is full, so with max 2 and two HWIDs bound, a third PC gets the slots
        // message.
        if (!already && hwids.Count >= max)
        {
            if (max > 1)
                return $"This key is already used on {hwids.Count}/{max} devices. Ask admin to Add device for another slot.";
            return "This key is already locked to another PC (HWID) and cannot be reused.";
        }

        if (!already)
            hwids.Add(reportHwid);
        row.AllowedHwids = hwids;
        row.SyncPrimaryHwidFromDevices();
        row.Status = KeyStatus.Active;
        row.Customer = string.IsNullOrWhiteSpace(report.CustomerName)
            ? row.Customer
            : report.CustomerName.Trim();
        // The primary HWID is only set on the first activation. ActivatedUtc is overwritten by
        // every accepted report.
        if (string.IsNullOrWhiteSpace(row.ActivatedHwid))
        {
            row.ActivatedHwid = reportHwid;
            row.BoundHwid = reportHwid;
        }
        row.ActivatedUtc = report.ActivatedUtc;
        if (!string.IsNullOrWhiteSpace(report.MachineName))
            row.MachineName = report.MachineName;
        else if (string.IsNullOrWhiteSpace(row.MachineName))
            row.MachineName = report.MachineName ?? "";

        row.ExpiresUtc = report.ExpiresUtc;
        // Without an expiry in the report, non-lifetime codes get activation time plus Validity. A
        // null Validity leaves the row without an expiry.
        if (row.ExpiresUtc == null && row.DurationCode != "L"
            && LicenseDurationInfo.TryFromCode(row.DurationCode, out var d))
        {
            var span = LicenseDurationInfo.Validity(d);
            if (span.HasValue)
                row.ExpiresUtc = report.ActivatedUtc + span.Value;
        }

        if (LicenseDurationInfo.IsFreeWeekPromoCode(row.DurationCode)
            || LicenseDurationInfo.IsFreeWeekPromoCode(report.DurationCode))
        {
            // The HWID is recorded only after every check has passed, so refused reports leave no
            // free-week trace.
            RecordFreeWeekHwid(reportHwid, report.KeyId, report.ActivatedUtc, report.CustomerName);
        }

        Save();
        return null;
    }

    /// <summary>Free weekly (1WF) keys: only one HWID may ever activate. Same key on the same PC is allowed.</summary>
    public string? CheckFreeWeekHwidAllowed(string hwid, string keyId)
    {
        hwid = (hwid ?? "").Trim().ToUpperInvariant();
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(hwid))
            return "HWID required for free key.";

        FreeWeekUsedHwids ??= new List<FreeWeekHwidEntry>();
        var existing = FreeWeekUsedHwids.FirstOrDefault(e =>
            string.Equals((e.Hwid ?? "").Trim(), hwid, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
            return null;

        // The same HWID with the same key is a re-activation and is allowed. The same HWID with
        // any other key is refused.
        if (string.Equals((existing.KeyId ?? "").Trim(), keyId, StringComparison.OrdinalIgnoreCase))
            return null;

        return "This PC already used a free 1-week (1WF) key.\nFree promo is one per computer — buy a paid key to continue.";
    }

    /// <summary>Remember a HWID that activated any free weekly key (survives key delete).</summary>
    public void RecordFreeWeekHwid(string hwid, string keyId, DateTimeOffset when, string? customer)
    {
        hwid = (hwid ?? "").Trim().ToUpperInvariant();
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(hwid)) return;

        FreeWeekUsedHwids ??= new List<FreeWeekHwidEntry>();
        var existing = FreeWeekUsedHwids.FirstOrDefault(e =>
            string.Equals((e.Hwid ?? "").Trim(), hwid, StringComparison.OrdinalIgnoreCase));
        // The first key recorded for an HWID is kept. Later calls only fill blank fields, so the
        // entry survives deletion of that key.
        if (existing != null)
        {
            if (string.IsNullOrWhiteSpace(existing.CustomerName) && !string.IsNullOrWhiteSpace(customer))
                existing.CustomerName = customer.Trim();
            if (string.IsNullOrWhiteSpace(existing.KeyId))
                existing.KeyId = keyId;
            return;
        }

        FreeWeekUsedHwids.Add(new FreeWeekHwidEntry
        {
            Hwid = hwid,
            KeyId = keyId,
            ActivatedUtc = when == default ? DateTimeOffset.UtcNow : when,
            CustomerName = (customer ?? "").Trim(),
        });
    }

    public void MergeFreeWeekHwids(IEnumerable<FreeWeekHwidEntry>? remote)
    {
        if (remote == null) return;
        FreeWeekUsedHwids ??= new List<FreeWeekHwidEntry>();
        foreach (var r in remote)
        {
            var h = (r.Hwid ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(h)) continue;
            // Local entries win. Remote entries only add HWIDs that are not yet known.
            if (FreeWeekUsedHwids.Any(e => string.Equals((e.Hwid ?? "").Trim(), h, StringComparison.OrdinalIgnoreCase)))
                continue;
            FreeWeekUsedHwids.Add(new FreeWeekHwidEntry
            {
                Hwid = h,
                KeyId = (r.KeyId ?? "").Trim().ToUpperInvariant(),
                ActivatedUtc = r.ActivatedUtc == default ? DateTimeOffset.UtcNow : r.ActivatedUtc,
                CustomerName = r.CustomerName ?? "",
            });
        }
    }

    /// <summary>Activated customers (have HWID in local DB).</summary>
    public IEnumerable<StoredKey> ActivatedKeys() =>
        Keys.Where(k => !string.IsNullOrWhiteSpace(k.ActivatedHwid) && k.Status == KeyStatus.Active)
            .OrderByDescending(k => k.ActivatedUtc ?? DateTimeOffset.MinValue);

    /// <summary>
    /// Revoke key locally and on the license cloud and website portal.
    /// Cloud failures are reported. Key id stays on kill list forever.
    /// </summary>
    public async Task<string?> RevokeAsync(string keyId, string? cloudUrl = null, string? cloudSecret = null,
        CancellationToken ct = default)
    {
        // keyId must not be null. The id is killed locally and saved before any remote call, so
        // the local revoke stands even if the cloud fails.
        keyId = keyId.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(keyId))
            return "Empty key id";

        var row = Keys.FirstOrDefault(k =>
            string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
        // The customer is read before the row is removed. It is sent to the portal only when it
        // looks like an email.
        var customerEmail = (row?.Customer ?? "").Trim();
        if (!customerEmail.Contains('@', StringComparison.Ordinal))
            customerEmail = "";

        if (!RevokedKeyIds.Contains(keyId, StringComparer.OrdinalIgnoreCase))
            RevokedKeyIds.Add(keyId);
        Keys.RemoveAll(k => string.Equals(k.KeyId, keyId, StringComparison.OrdinalIgnoreCase));
        Save();

        var url = (cloudUrl ?? "").Trim();
        var secret = (cloudSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
        {
            try
            {
                var settings = AdminSettings.Load();
                url = settings.CloudApiUrl.Trim();
                secret = settings.CloudApiSecret.Trim();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
            return "Key killed locally, but Cloud URL/secret is not set — remote customers will NOT be kicked until cloud is configured.";

        // A cloud failure returns at once, so the portal revoke and the state push are skipped.
        var cloudErr = await CloudLicenseApi.RevokeAsync(keyId, url, secret, ct).ConfigureAwait(false);
        if (cloudErr != null)
            return "Key killed locally, but cloud revoke FAILED:\n" + cloudErr + "\n\nFix Cloud URL/secret, then delete again or Sync from cloud.";

        var portalErr = await CloudLicenseApi.RevokePortalLicenseAsync(
            keyId, "https://license-portal.example", secret, ct, string.IsNullOrEmpty(customerEmail) ? null : customerEmail).ConfigureAwait(false);
        var pushErr = await CloudLicenseApi.PushAdminStateAsync(this, url, secret, ct).ConfigureAwait(false);

        if (portalErr != null && pushErr != null)
            return "Cloud revoke OK, but:\n• Portal/site: " + portalErr + "\n• Push: " + pushErr;
        if (portalErr != null)
            return "Cloud revoke OK, but portal/site delete failed:\n" + portalErr
                 + "\n\nKey is dead on license cloud; website DB may still show it until fixed.";
        if (pushErr != null)
            return "Cloud + portal revoke OK, but admin-state push failed:\n" + pushErr;
        return null;
    }

    /// <summary>Sync wrapper for RevokeAsync.</summary>
    public void Revoke(string keyId) =>
        RevokeAsync(keyId).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>Reset HWID lock remotely (customer can activate on a new PC) without deleting the key.</summary>
    public async Task<string?> ResetHwidAsync(string keyId, string? cloudUrl = null, string? cloudSecret = null,
        CancellationToken ct = default)
    {
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(keyId))
            return "Empty key id";
        var row = FindByKeyId(keyId);
        if (row == null)
            return "Key not found in local list. Sync from cloud first.";

        // The previous HWIDs are captured before clearing so they can appear in the result
        // message.
        var prevHwids = row.GetDeviceHwids();
        var prev = prevHwids.Count > 0 ? string.Join(", ", prevHwids) : (row.ActivatedHwid ?? row.BoundHwid ?? "");
        row.BoundHwid = "";
        row.ActivatedHwid = "";
        row.AllowedHwids = new List<string>();
        row.ActivatedUtc = null;
        row.MachineName = "";
        // Only Active rows return to Unused. Expired, Revoked and Deleted rows keep their status.
        if (row.Status == KeyStatus.Active)
            row.Status = KeyStatus.Unused;
        Save();

        var url = (cloudUrl ?? "").Trim();
        var secret = (cloudSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
        {
            try
            {
                var settings = AdminSettings.Load();
                url = settings.CloudApiUrl.Trim();
                secret = settings.CloudApiSecret.Trim();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
            return "HWID cleared locally, but Cloud URL/secret is not set — remote lock may still be active.\n"
                 + "Set Cloud API URL + secret (API_SECRET), then Reset HWID again.";

        // A cloud failure returns at once, so the portal reset and the push are skipped.
        var cloudErr = await CloudLicenseApi.ResetHwidAsync(keyId, url, secret, ct).ConfigureAwait(false);
        if (cloudErr != null)
            return "HWID cleared locally, but license cloud failed:\n" + cloudErr;

        var portalErr = await CloudLicenseApi.ResetPortalHwidAsync(
            keyId, "https://license-portal.example", secret, ct).ConfigureAwait(false);
        var pushErr = await CloudLicenseApi.PushAdminStateAsync(this, url, secret, ct).ConfigureAwait(false);

        if (portalErr != null && pushErr != null)
            return "Cloud HWID reset OK, but:\n• Portal: " + portalErr + "\n• Push: " + pushErr;
        if (portalErr != null)
            return "Cloud HWID reset OK (portal note: " + portalErr + "). Prev HWID: " + prev;
        if (pushErr != null)
            return "Cloud HWID reset OK, but admin-state push failed:\n" + pushErr;
        return null;
    }

    /// <summary>Add one more HWID slot remotely (second PC) without resetting the first.</summary>
    public async Task<string?> AddDeviceSlotAsync(string keyId, string? cloudUrl = null, string? cloudSecret = null,
        CancellationToken ct = default)
    {
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(keyId))
            return "Empty key id";
        var row = FindByKeyId(keyId);
        if (row == null)
            return "Key not found in local list. Sync from cloud first.";

        var max = row.EffectiveMaxDevices;
        // At most 20 slots per key, so 19 becomes 20 and 20 is refused. Existing HWIDs are kept.
        if (max >= 20)
            return "Maximum 20 device slots per key.";

        row.MaxDevices = max + 1;
        row.AllowedHwids ??= new List<string>();
        row.SyncPrimaryHwidFromDevices();
        Save();

        var url = (cloudUrl ?? "").Trim();
        var secret = (cloudSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
        {
            try
            {
                var settings = AdminSettings.Load();
                url = settings.CloudApiUrl.Trim();
                secret = settings.CloudApiSecret.Trim();
            }
            catch { }
        }

        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(secret))
            return "Device slot added locally, but Cloud URL/secret is not set — remote activate may still lock at 1 device.\n"
                 + "Set Cloud API URL + secret (API_SECRET), then Add device again.";

        // A cloud failure returns at once, so the portal update and the push are skipped.
        var cloudErr = await CloudLicenseApi.SetMaxDevicesAsync(keyId, row.MaxDevices, url, secret, ct).ConfigureAwait(false);
        if (cloudErr != null)
            return "Device slot saved locally, but license cloud failed:\n" + cloudErr;

        var portalErr = await CloudLicenseApi.SetPortalMaxDevicesAsync(
            keyId, row.MaxDevices, "https://license-portal.example", secret, ct).ConfigureAwait(false);
        var pushErr = await CloudLicenseApi.PushAdminStateAsync(this, url, secret, ct).ConfigureAwait(false);

        if (portalErr != null && pushErr != null)
            return "Cloud device slot OK, but:\n• Portal: " + portalErr + "\n• Push: " + pushErr;
        if (portalErr != null)
            return "Cloud device slot OK (portal note: " + portalErr + "). Max devices: " + row.MaxDevices;
        if (pushErr != null)
            return "Cloud device slot OK, but admin-state push failed:\n" + pushErr;
        return null;
    }

    /// <summary>Remove key row entirely and kill its id.</summary>
    public void DeleteForever(string keyId) => Revoke(keyId);

    /// <summary>Merge admin state from cloud (kill list, key table).</summary>
    public void MergeCloudState(AdminCloudState? remote)
    {
        if (remote == null) return;

        MergeFreeWeekHwids(remote.FreeWeekUsedHwids);

        // Remote revocations are applied before remote keys are merged. A key that is both revoked
        // and listed is therefore removed and then skipped by IsDead, and is never re-added.
        foreach (var raw in remote.RevokedKeyIds ?? new List<string>())
        {
            var id = raw.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(id)) continue;
            if (!RevokedKeyIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                RevokedKeyIds.Add(id);
            Keys.RemoveAll(k => string.Equals(k.KeyId, id, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var dto in remote.Keys ?? new List<CloudKeyDto>())
        {
            var k = dto.ToStored();
            if (string.IsNullOrWhiteSpace(k.KeyId)) continue;
            if (IsDead(k.KeyId)) continue;

            var local = FindByKeyId(k.KeyId);
            if (local == null)
            {
                Keys.Insert(0, k);
                continue;
            }

            // Prefer remote activation state
            if (k.Status == KeyStatus.Active && local.Status != KeyStatus.Active)
                local.Status = KeyStatus.Active;
            if (!string.IsNullOrWhiteSpace(k.Customer))
            {
                // Remote wins if local row has no customer or remote row is newer activation
                if (string.IsNullOrWhiteSpace(local.Customer)
                    || (k.ActivatedUtc != null && local.ActivatedUtc != null && k.ActivatedUtc > local.ActivatedUtc))
                    local.Customer = k.Customer;
            }

            // MaxDevices takes the larger of the two values, and HWIDs are merged as a union. A
            // merge never reduces device slots or drops a bound PC.
            if (k.MaxDevices > local.MaxDevices)
                local.MaxDevices = k.MaxDevices;
            if (local.MaxDevices < 1) local.MaxDevices = 1;
            if (k.MaxDevices < 1) k.MaxDevices = 1;
            local.AllowedHwids ??= new List<string>();
            foreach (var h in k.GetDeviceHwids())
                if (!local.AllowedHwids.Any(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)))
                    local.AllowedHwids.Add(h);
            if (!string.IsNullOrWhiteSpace(k.ActivatedHwid) || local.AllowedHwids.Count > 0)
            {
                local.SyncPrimaryHwidFromDevices();
                if (string.IsNullOrWhiteSpace(local.ActivatedHwid) && !string.IsNullOrWhiteSpace(k.ActivatedHwid))
                {
                    local.ActivatedHwid = k.ActivatedHwid;
                    local.BoundHwid = k.ActivatedHwid;
                }
            }
            if (!string.IsNullOrWhiteSpace(k.MachineName))
                local.MachineName = k.MachineName;
            // ActivatedUtc keeps the later of the two times. ExpiresUtc takes the remote value
            // whenever one is sent, even if it is earlier.
            if (k.ActivatedUtc != null && (local.ActivatedUtc == null || k.ActivatedUtc > local.ActivatedUtc))
                local.ActivatedUtc = k.ActivatedUtc;
            if (k.ExpiresUtc != null)
                local.ExpiresUtc = k.ExpiresUtc;
            // A remote HA1 key string only replaces a blank local string or a placeholder
            // containing "cloud", "portal" or "remotely". These cover "(from cloud)", "(portal)"
            // and "(activated remotely)", which are written by the merges and activation in this
            // class.
            if (!string.IsNullOrWhiteSpace(k.KeyString) && k.KeyString.StartsWith("HA1", StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(local.KeyString) || local.KeyString.Contains("cloud", StringComparison.OrdinalIgnoreCase)
                    || local.KeyString.Contains("portal", StringComparison.OrdinalIgnoreCase)
                    || local.KeyString.Contains("remotely", StringComparison.OrdinalIgnoreCase)))
                local.KeyString = k.KeyString;
            if (!string.IsNullOrWhiteSpace(k.Notes) && string.IsNullOrWhiteSpace(local.Notes))
                local.Notes = k.Notes;
            if (!string.IsNullOrWhiteSpace(k.BulkFileNumber) && string.IsNullOrWhiteSpace(local.BulkFileNumber))
                local.BulkFileNumber = k.BulkFileNumber;
            if (!string.IsNullOrWhiteSpace(k.DiscordUserId))
            {
                local.DiscordUserId = k.DiscordUserId.Trim();
                if (k.DiscordLinkedUtc != null)
                    local.DiscordLinkedUtc = k.DiscordLinkedUtc;
                else if (local.DiscordLinkedUtc == null)
                    local.DiscordLinkedUtc = DateTimeOffset.UtcNow;
            }
            if (k.Status == KeyStatus.Active)
                local.Status = KeyStatus.Active;
        }

        ApplyDiscordByKeyId(remote.DiscordByKeyId);

        Save();
    }

    /// <summary>Discord-only links by keyId.</summary>
    public void ApplyDiscordByKeyId(Dictionary<string, string>? map)
    {
        if (map == null || map.Count == 0) return;
        foreach (var kv in map)
        {
            var id = (kv.Key ?? "").Trim().ToUpperInvariant();
            var discordUserId = (kv.Value ?? "").Trim();
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(discordUserId)) continue;
            var row = FindByKeyId(id);
            if (row == null) continue;
            // Only rows that already exist are updated. The first link time is kept when the same
            // key is linked to a different user. The caller saves.
            if (string.Equals(row.DiscordUserId, discordUserId, StringComparison.Ordinal)) continue;
            row.DiscordUserId = discordUserId;
            row.DiscordLinkedUtc ??= DateTimeOffset.UtcNow;
        }
    }

    /// <summary>Rows listed by the cloud activations list.</summary>
    public void MergeCloudActivations(IEnumerable<CloudActivation>? acts)
    {
        if (acts == null) return;
        foreach (var a in acts)
        {
            if (string.IsNullOrWhiteSpace(a.KeyId)) continue;
            if (IsDead(a.KeyId)) continue;
            var row = FindByKeyId(a.KeyId);
            if (row == null)
            {
                row = new StoredKey
                {
                    KeyId = a.KeyId.Trim().ToUpperInvariant(),
                    DurationCode = string.IsNullOrWhiteSpace(a.DurationCode) ? "M" : a.DurationCode,
                    KeyString = "(from cloud)",
                    CreatedUtc = a.ActivatedUtc ?? DateTimeOffset.UtcNow,
                    Status = KeyStatus.Active,
                };
                Keys.Insert(0, row);
            }
            // Any listed activation marks the row Active, even if it was Expired locally. The
            // activation's customer name replaces the local one when present.
            row.Status = KeyStatus.Active;
            if (!string.IsNullOrWhiteSpace(a.CustomerName)) row.Customer = a.CustomerName;
            if (!string.IsNullOrWhiteSpace(a.Hwid))
            {
                var hw = a.Hwid.Trim().ToUpperInvariant();
                row.AllowedHwids ??= new List<string>();
                if (!row.AllowedHwids.Any(x => string.Equals(x, hw, StringComparison.OrdinalIgnoreCase)))
                    row.AllowedHwids.Add(hw);
                row.SyncPrimaryHwidFromDevices();
            }
            if (!string.IsNullOrWhiteSpace(a.MachineName)) row.MachineName = a.MachineName;
            // The cloud time wins. The existing value, then the current time, are used only as
            // fallbacks.
            row.ActivatedUtc = a.ActivatedUtc ?? row.ActivatedUtc ?? DateTimeOffset.UtcNow;
            if (a.ExpiresUtc != null) row.ExpiresUtc = a.ExpiresUtc;
            if (LicenseDurationInfo.IsFreeWeekPromoCode(a.DurationCode)
                || LicenseDurationInfo.IsFreeWeekPromoCode(row.DurationCode))
            {
                if (!string.IsNullOrWhiteSpace(a.Hwid))
                    RecordFreeWeekHwid(a.Hwid, a.KeyId, a.ActivatedUtc ?? DateTimeOffset.UtcNow, a.CustomerName);
            }
        }
        // The store is always saved, even when nothing changed.
        Save();
    }

    /// <summary>Full admin refresh from cloud: revoked ids, all keys, activations.</summary>
    public async Task<string?> FullCloudSyncAsync(string baseUrl, string apiSecret, CancellationToken ct = default)
    {
        baseUrl = (baseUrl ?? "").Trim();
        apiSecret = (apiSecret ?? "").Trim();

        // The repair result never stops the sync. Its outcome only appears in the final message.
        var (repairOk, repairMsg) = await CloudLicenseApi.RepairPortalLicenseLinksAsync(
            "https://license-portal.example", apiSecret, ct).ConfigureAwait(false);

        // A pull error returns before any merge, so local data stays unchanged. The kill list is
        // merged first so that the activation and portal merges skip ids that were just revoked.
        var (state, err) = await CloudLicenseApi.PullAdminStateAsync(baseUrl, apiSecret, ct).ConfigureAwait(false);
        if (err != null)
            return err;
        if (state != null)
            MergeCloudState(state);

        var acts = await CloudLicenseApi.FetchActivationsAsync(baseUrl, apiSecret, ct).ConfigureAwait(false);
        if (acts != null)
            MergeCloudActivations(acts);

        var portalRows = await CloudLicenseApi.FetchPortalLicensesAsync(
            "https://license-portal.example", apiSecret, ct).ConfigureAwait(false);
        var portalHits = MergePortalLicenses(portalRows);

        // The push runs after every merge so the cloud receives the combined state. A push error
        // returns before the last Save, but each merge above has already saved its own changes.
        var pushErr = await CloudLicenseApi.PushAdminStateAsync(this, baseUrl, apiSecret, ct).ConfigureAwait(false);
        if (pushErr != null)
            return pushErr;
        Save();
        var portalMsg = repairOk ? "portal Discord repair OK" : ("portal repair skip: " + repairMsg);
        // Success also returns a non-null message, so callers cannot use null to detect success.
        return $"OK — {Keys.Count} keys, {acts?.Count ?? 0} activation(s), {portalHits} portal row(s). {portalMsg}";
    }

    /// <summary>Pull only (no push).</summary>
    public async Task<string?> PullCloudOnlyAsync(string baseUrl, string apiSecret, CancellationToken ct = default)
    {
        baseUrl = (baseUrl ?? "").Trim();
        apiSecret = (apiSecret ?? "").Trim();

        var (repairOk, repairMsg) = await CloudLicenseApi.RepairPortalLicenseLinksAsync(
            "https://license-portal.example", apiSecret, ct).ConfigureAwait(false);

        var (state, err) = await CloudLicenseApi.PullAdminStateAsync(baseUrl, apiSecret, ct).ConfigureAwait(false);
        if (err != null)
            return err;
        if (state != null)
            MergeCloudState(state);

        var acts = await CloudLicenseApi.FetchActivationsAsync(baseUrl, apiSecret, ct).ConfigureAwait(false);
        if (acts != null)
            MergeCloudActivations(acts);

        var portalRows = await CloudLicenseApi.FetchPortalLicensesAsync(
            "https://license-portal.example", apiSecret, ct).ConfigureAwait(false);
        var portalHits = MergePortalLicenses(portalRows);

        // Same steps as FullCloudSyncAsync without the push, so local merges never reach the cloud
        // from here.
        Save();
        var portalMsg = repairOk ? "portal Discord repair OK" : ("portal repair skip: " + repairMsg);
        return $"OK (pull) — {Keys.Count} keys, {acts?.Count ?? 0} activation(s), {portalHits} portal. {portalMsg}";
    }

    private static string PortalLicenseTypeToDurationCode(string? licenseType, string? source)
    {
        var t = (licenseType ?? "").Trim().ToUpperInvariant();
        var src = (source ?? "").Trim().ToLowerInvariant();
        // Order matters. Any type with a source containing "chrome" maps to "C" before the other
        // checks run, so "LIFETIME" from a chrome source gives "C". The "1wf" source check only
        // runs when no earlier type matched, so "WEEK" from a "1wf" source gives "W". Unknown or
        // empty types give "M".
        if (t == "CHROME_LIFETIME" || t == "CHROME" || t == "C" || src.Contains("chrome"))
            return "C";
        if (t == "TRIAL" || t == "T" || t == "3DAY")
            return "T";
        if (t == "LIFETIME" || t == "L")
            return "L";
        if (t == "MONTH" || t == "M")
            return "M";
        if (t == "WEEK" || t == "W")
            return "W";
        if (t == "DAY" || t == "D")
            return "D";
        if (t == "PROMOTION" || t == "PROMO" || t == "P")
            return "P";
        if (t == "FREEWEEK" || t == "F" || src.Contains("1wf"))
            return "F";
        return "M";
    }

    /// <summary>Import licenses created on the website portal.</summary>
    public int MergePortalLicenses(IEnumerable<CloudLicenseApi.PortalLicenseRow>? portalRows)
    {
        if (portalRows == null) return 0;
        var changed = 0;
        foreach (var p in portalRows)
        {
            var id = (p.KeyId ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(id)) continue;
            if (IsDead(id)) continue;

            var local = FindByKeyId(id);
            var rowChanged = false;
            if (local == null)
            {
                // New portal rows start Unused with the portal email as customer. They become
                // Active below only if the portal sends an HWID.
                var dur = PortalLicenseTypeToDurationCode(p.LicenseType, p.Source);
                local = new StoredKey
                {
                    KeyId = id,
                    DurationCode = dur,
                    KeyString = string.IsNullOrWhiteSpace(p.LicenseKey) ? "(portal)" : p.LicenseKey,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Status = KeyStatus.Unused,
                    Customer = p.UserEmail ?? "",
                    Notes = string.Equals(dur, "C", StringComparison.OrdinalIgnoreCase)
                        ? "Chrome $20 (website portal)" : "From website portal",
                };
                Keys.Insert(0, local);
                rowChanged = true;
            }

            // Portal row is authoritative for the license type.
            if (local != null)
            {
                // The portal overrides any local duration, so a local "M" row whose portal type is
                // LIFETIME becomes "L". For a row created just above, the code is already equal
                // and nothing changes.
                var dur = PortalLicenseTypeToDurationCode(p.LicenseType, p.Source);
                if (!string.IsNullOrEmpty(dur) && !string.Equals(local.DurationCode, dur, StringComparison.OrdinalIgnoreCase))
                {
                    local.DurationCode = dur;
                    rowChanged = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(p.DiscordUserId))
            {
                var discordUserId = p.DiscordUserId.Trim();
                if (!string.Equals(local.DiscordUserId, discordUserId, StringComparison.Ordinal))
                {
                    local.DiscordUserId = discordUserId;
                    local.DiscordLinkedUtc ??= DateTimeOffset.UtcNow;
                    rowChanged = true;
                }
            }

            // A portal HWID only fills a row that has no activated HWID yet. It is not added to
            // AllowedHwids, and an existing binding is never replaced.
            if (!string.IsNullOrWhiteSpace(p.BoundHwid))
            {
                var hwid = p.BoundHwid.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(local.ActivatedHwid))
                {
                    local.ActivatedHwid = hwid;
                    local.BoundHwid = hwid;
                    local.Status = KeyStatus.Active;
                    local.ActivatedUtc ??= DateTimeOffset.UtcNow;
                    rowChanged = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(p.UserEmail)
                && (string.IsNullOrWhiteSpace(local.Customer)
                    || (!local.Customer.Contains('@') && p.UserEmail.Contains('@'))))
            {
                if (string.IsNullOrWhiteSpace(local.Customer) || p.UserEmail.StartsWith(local.Customer, StringComparison.OrdinalIgnoreCase)
                    || (local.Customer.Length < 6))
                {
                    local.Customer = p.UserEmail.Trim();
                    rowChanged = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(p.ExpiresUtc)
                && DateTimeOffset.TryParse(p.ExpiresUtc, out var exp))
            {
                if (local.ExpiresUtc != exp)
                {
                    local.ExpiresUtc = exp;
                    rowChanged = true;
                }
                // A past portal expiry moves the row to Expired. A later date never moves it back.
                var expired = exp < DateTimeOffset.UtcNow
                    && local.Status is not (KeyStatus.Revoked or KeyStatus.Deleted);
                if (expired && local.Status != KeyStatus.Expired)
                {
                    local.Status = KeyStatus.Expired;
                    rowChanged = true;
                }
            }

            // The portal's own EXPIRED status also moves the row to Expired, even when no expiry
            // date was sent or it could not be parsed. Revoked and Deleted rows are never
            // overwritten. Nothing in this method moves a row back out of Expired.
            var portalExpired = string.Equals(p.Status, "EXPIRED", StringComparison.OrdinalIgnoreCase)
                && local.Status is not (KeyStatus.Revoked or KeyStatus.Deleted);
            if (portalExpired && local.Status != KeyStatus.Expired)
            {
                local.Status = KeyStatus.Expired;
                rowChanged = true;
            }

            if (rowChanged)
                changed++;
        }

        // The store is saved only when at least one row changed, and the return value is that
        // count of rows.
        if (changed > 0)
            Save();
        return changed;
    }
}
