using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HighlightAnswer.LicenseCore;

/// <summary>
/// Cloud Worker + Windows desktop only (/activate /check /revoke …).
/// /generate-keys (1WF/1WC, license_key) = Cloud only, never aldevel-portal.
/// </summary>
public static class CloudLicenseApi
{
    /// <summary>Only this host + GET / gets the one-click packaged default.</summary>
    public const string OfficialHost = "royal-limit-f754.zennozo.workers.dev";
    public const string OfficialBase = "https://royal-limit-f754.zennozo.workers.dev";

    /// <summary>Aldevel.com Worker (D1 portal_users / portal_licenses). NOT royal-limit.</summary>
    public const string DefaultPortalApiUrl = "https://aldevel-portal.zennozo.workers.dev";
    /// <summary>
    /// One client serves every call for the life of the process. The 2-minute pooled connection
    /// lifetime makes long-lived connections reconnect periodically, so DNS changes are picked up.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>
    /// Reads match property names case-insensitively, so "Activations" and "activations" both bind.
    /// Null members are left out of request bodies, so absent report fields are omitted rather than
    /// sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static HttpClient CreateHttp()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>
    /// A null config or a whitespace-only URL counts as not configured.
    /// </summary>
    public static bool IsConfigured(SellerConfig? cfg)
        => !string.IsNullOrWhiteSpace(cfg?.CloudApiUrl);

    /// <summary>Strip trailing slash and accidental /activate path.</summary>
    public static string NormalizeBase(string? url)
    {
        url = (url ?? "").Trim().TrimEnd('/');
        if (url.EndsWith("/activate", StringComparison.OrdinalIgnoreCase))
            url = url[..^"/activate".Length].TrimEnd('/');
        return url;
    }

    public static bool IsOfficialBase(string? url)
    {
        if (!Uri.TryCreate(NormalizeBase(url), UriKind.Absolute, out var u)) return false;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(u.Host, OfficialHost, StringComparison.OrdinalIgnoreCase)) return false;
        return u.AbsolutePath.Trim('/').Length == 0;
    }

    /// <summary>Only official Worker URL may register keys; typos never used silently.</summary>
    public static string TrustedBase(string? configured)
    {
        var b = NormalizeBase(configured);
        // Any value that is not the official base, including empty or null, returns OfficialBase,
        // never the configured text.
        return IsOfficialBase(b) ? b : OfficialBase;
    }

    /// <summary>Only the official worker serves GET /update/manifest (hosts + /update/manifest path).</summary>
    public static bool IsOfficialManifest(string? url)
    {
        // NormalizeBase is not applied here. The path must be exactly update/manifest, ignoring
        // surrounding slashes and letter case.
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var u)) return false;
        if (!string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(u.Host, OfficialHost, StringComparison.OrdinalIgnoreCase)) return false;
        return u.AbsolutePath.Trim('/').Equals("update/manifest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns null if OK; error message if Worker reported activation problem.</summary>
    public static async Task<string?> ReportActivationAsync(ActivationReport report, SellerConfig cfg, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBase(cfg.CloudApiUrl);
        if (string.IsNullOrWhiteSpace(baseUrl)) return "Cloud not configured";
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                keyId = report.KeyId,
                customerName = report.CustomerName,
                hwid = report.Hwid,
                machineName = report.MachineName,
                durationCode = report.DurationCode,
                activatedUtc = report.ActivatedUtc,
                expiresUtc = report.ExpiresUtc,
                keyFingerprint = report.KeyFingerprint,
                signature = report.Signature
            }, JsonOpts);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // NormalizeBase has already removed a trailing slash and /activate, so this cannot
            // produce "//activate" or "/activate/activate".
            using var resp = await Http.PostAsync(baseUrl + "/activate", content, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;

            // A 409 or any of these body markers lands in the lock branch. This runs before the
            // free-week and Chrome checks, so a 409 whose body also names those still gets a lock
            // message.
            if (resp.StatusCode == HttpStatusCode.Conflict ||
                body.Contains("HWID_LOCKED", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("DEVICE_LIMIT", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("another PC", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("device slots", StringComparison.OrdinalIgnoreCase))
            {
                // Device-limit text is tested first inside the lock branch. Without it, a
                // slot-limit refusal would show the single-PC message and hide that the seller can
                // add a slot.
                if (body.Contains("DEVICE_LIMIT", StringComparison.OrdinalIgnoreCase)
                    || body.Contains("device slots", StringComparison.OrdinalIgnoreCase))
                    return "This key is already used on the maximum number of devices.\nAsk your seller/admin to Add device for another slot (laptop + PC).";
                return "This key is already locked to another PC and cannot be used again.";
            }
            if (body.Contains("FREEWEEK_USED", StringComparison.OrdinalIgnoreCase)
                || body.Contains("free 1-week", StringComparison.OrdinalIgnoreCase)
                || (body.Contains("1WF", StringComparison.OrdinalIgnoreCase) && body.Contains("already used", StringComparison.OrdinalIgnoreCase)))
            {
                return "This PC already used a free 1-week (1WF) key.\nFree promo is one per computer — ask your seller for a paid key.";
            }
            if (body.Contains("CHROME_ONLY", StringComparison.OrdinalIgnoreCase)
                || body.Contains("Chrome extension key", StringComparison.OrdinalIgnoreCase))
            {
                return "This is a Chrome extension key ($20 basic).\nIt cannot activate the Windows desktop app.\nUse it in the Chrome extension, or get a Windows license.";
            }
            // Fallback for unrecognised failures, showing the numeric status and the full raw
            // body.
            return $"Cloud activate → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or cancellation, becomes a message rather than a
            // throw. A non-null return always means activation was not confirmed.
            return "Cloud activate → " + ex.Message + "\n(Internet required to lock key to this PC.)";
        }
    }

    /// <summary>True if Cloud says this HWID may use this key. False = already locked to another PC.</summary>
    public static async Task<bool?> IsHwidAllowedAsync(string keyId, string hwid, string? cloudBaseUrl, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBase(cloudBaseUrl);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(keyId)) return null;
        try
        {
            // keyId and hwid are trimmed and escaped. A null hwid is sent as an empty value.
            var url = $"{baseUrl}/check?keyId={Uri.EscapeDataString(keyId.Trim())}&hwid={Uri.EscapeDataString((hwid ?? "").Trim())}";
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            // A non-2xx reply returns null (unknown), not false. A server error is never reported
            // as "locked to another PC".
            if (!resp.IsSuccessStatusCode) return null;
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(txt);
            // A missing "valid" returns null. A non-boolean "valid" throws inside GetBoolean and
            // is caught, so it also returns null.
            if (doc.RootElement.TryGetProperty("valid", out var valid))
                return valid.GetBoolean();
        }
        catch { /* offline / no Cloud */ }
        return null;
    }

    public static async Task<string?> RevokeAsync(string keyId, string baseUrl, string apiSecret, CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        // Unlike the slot and reset calls, keyId and secret are sent exactly as passed, with no
        // trimming or upper-casing.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return "Cloud URL/secret not set";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/revoke");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(JsonSerializer.Serialize(new { keyId }, JsonOpts), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return $"Cloud revoke → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Cloud revoke → " + ex.Message;
        }
    }

    /// <summary>Admin: set how many device slots (laptop + PC = 2) for a Cloud key.</summary>
    public static async Task<string?> SetMaxDevicesAsync(string keyId, int maxDevices, string baseUrl, string apiSecret, CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        apiSecret = (apiSecret ?? "").Trim();
        // The slot count is forced into 1..20 before sending, for example 0 becomes 1 and 50
        // becomes 20. The worker therefore never receives zero or a negative count.
        maxDevices = Math.Clamp(maxDevices, 1, 20);

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return "Cloud URL/secret not set";
        if (string.IsNullOrWhiteSpace(keyId)) return "keyId required";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/set-max-devices");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { keyId, maxDevices }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "401 Unauthorized — Cloud secret must match Worker API_SECRET (admin only).";
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return "Cloud Worker missing /set-max-devices — redeploy royal-limit worker with latest cloud/worker.js";
            return $"Cloud set-max-devices → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Cloud set-max-devices → " + ex.Message;
        }
    }

    /// <summary>Portal D1 row only (Add Device on aldevel-portal.zennozo.workers.dev) – not royal-limit.</summary>
    public static async Task<string?> SetPortalMaxDevicesAsync(string keyId, int maxDevices,
        string portalBaseUrl, string apiSecret, CancellationToken ct = default)
    {
        portalBaseUrl = NormalizeBase(portalBaseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        apiSecret = (apiSecret ?? "").Trim();
        maxDevices = Math.Clamp(maxDevices, 1, 20);
        // Missing URL or secret returns null, the same as success, because this portal sync is
        // optional. Callers cannot tell "skipped" from "done".
        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return null; // skip optional sync
        if (string.IsNullOrWhiteSpace(keyId)) return "keyId required";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/set-max-devices");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { keyId, maxDevices }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "Portal 401 — API_SECRET mismatch (admin only).";
            // A 404 is only skipped when the body says "not found". A 404 without that text, such
            // as a route the portal does not serve, is returned as an error.
            if (resp.StatusCode == HttpStatusCode.NotFound && body.Contains("not found", StringComparison.OrdinalIgnoreCase))
                return null; // key not in portal D1 — skip
            return $"Portal set-max-devices → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Portal set-max-devices → " + ex.Message;
        }
    }

    /// <summary>
    /// String members default to "" rather than null. ExpiresUtc is null when the portal sent no
    /// usable date.
    /// </summary>
    public sealed class ExtendLicenseResult
    {
        public string KeyId { get; set; } = "";
        public string DurationCode { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    /// <summary>
    /// Admin: add calendar days to Portal license (stacks after current expiry; D1 aldevel-portal only).
    /// Use 1w/1m/1y or addDays=7/30/365 — block-safe, not Cloud /generate-keys.
    /// </summary>
    public static async Task<(string? error, ExtendLicenseResult? result)> ExtendLicenseAsync(
        string keyId, string? plan, int? addDays,
        string? portalBaseUrl, string apiSecret, CancellationToken ct = default)
    {
        // Only this method, key generation and the portal fetch/repair calls fall back to the
        // default portal URL. The other portal calls treat an empty URL as "skip".
        portalBaseUrl = NormalizeBase(
            string.IsNullOrWhiteSpace(portalBaseUrl) ? DefaultPortalApiUrl : portalBaseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        apiSecret = (apiSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return ("Portal URL/secret not set", null);
        if (string.IsNullOrWhiteSpace(keyId)) return ("keyId required", null);
        // At least one of plan or addDays is required. Both may be sent together, and the portal
        // decides how to combine them.
        if (string.IsNullOrWhiteSpace(plan) && !addDays.HasValue)
            return ("Choose a plan or number of days", null);

        try
        {
            // These snake_case names survive serialization because JsonOpts sets no
            // DictionaryKeyPolicy. The camelCase policy only renames typed properties.
            var body = new Dictionary<string, object?> { ["key_id"] = keyId };
            // Plan is lower-cased and trimmed, for example " 1M " becomes "1m".
            if (!string.IsNullOrWhiteSpace(plan)) body["plan"] = plan.Trim().ToLowerInvariant();
            if (addDays.HasValue) body["add_days"] = addDays.Value;

            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/extend-license");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(body, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return ("Portal 401 — API_SECRET mismatch (admin only).", null);
            if (!resp.IsSuccessStatusCode)
                return ($"Portal extend-license → {(int)resp.StatusCode} {raw}", null);

            // Once the server returned 2xx, a parse failure does not turn into an error. Callers
            // must handle (null, null), meaning success without details.
            ExtendLicenseResult? result = null;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                result = new ExtendLicenseResult
                {
                    KeyId = keyId,
                    DurationCode = root.TryGetProperty("duration_code", out var dc)
                        ? dc.GetString() ?? ""
                        : root.TryGetProperty("durationCode", out var dc2) ? dc2.GetString() ?? "" : "",
                    LicenseType = root.TryGetProperty("license_type", out var lt) ? lt.GetString() ?? "" : "",
                    ExpiresUtc = root.TryGetProperty("expires_utc", out var ex) && ex.ValueKind != JsonValueKind.Null
                        && DateTimeOffset.TryParse(ex.GetString(), out var o) ? o : null
                };
                // The nested "license" object is read only when no duration code was found at the
                // top level. It can override LicenseType and ExpiresUtc, but DurationCode stays
                // empty in that case.
                if (string.IsNullOrWhiteSpace(result.DurationCode)
                    && root.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
                {
                    if (lic.TryGetProperty("license_type", out var lt2)) result.LicenseType = lt2.GetString() ?? result.LicenseType;
                    if (lic.TryGetProperty("expires_utc", out var ex2) && ex2.ValueKind != JsonValueKind.Null
                        && DateTimeOffset.TryParse(ex2.GetString(), out var o2)) result.ExpiresUtc = o2;
                }
            }
            catch { /* still success */ }
            return (null, result);
        }
        catch (Exception ex)
        {
            return ("Portal extend-license → " + ex.Message, null);
        }
    }

    /// <summary>Admin: clear Cloud HWID lock so key can activate on a new computer.</summary>
    public static async Task<string?> ResetHwidAsync(string keyId, string baseUrl, string apiSecret, CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant(); // cloud/worker.js keys are uppercase
        apiSecret = (apiSecret ?? "").Trim();

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return "Cloud URL/secret not set";
        if (string.IsNullOrWhiteSpace(keyId)) return "keyId required";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/reset-hwid");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { keyId }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "401 Unauthorized — Cloud secret must match Worker API_SECRET (admin only).";
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return "Cloud Worker missing /reset-hwid — redeploy royal-limit worker with latest cloud/worker.js";
            return $"Cloud reset-hwid → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Cloud reset-hwid → " + ex.Message;
        }
    }

    /// <summary>Portal D1 HWID reset — for keys that live in Portal, not Cloud KV.</summary>
    public static async Task<string?> ResetPortalHwidAsync(string keyId, string portalBaseUrl, string apiSecret, CancellationToken ct = default)
    {
        portalBaseUrl = NormalizeBase(portalBaseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        apiSecret = (apiSecret ?? "").Trim();

        // As with the other portal syncs, a missing URL or secret means "skipped" and returns
        // null.
        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return null; // skip optional sync
        if (string.IsNullOrWhiteSpace(keyId)) return "keyId required";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/reset-hwid");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { keyId }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "Portal 401 — API_SECRET mismatch (admin only).";
            if (resp.StatusCode == HttpStatusCode.NotFound && body.Contains("not found", StringComparison.OrdinalIgnoreCase))
                return null; // not on portal — Cloud reset may still have worked
            return $"Portal reset-hwid → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Portal reset-hwid → " + ex.Message;
        }
    }

    /// <summary>Admin: create Chrome-only keys (Listing Breakdown + Review Miner) on aldevel-portal. No desktop HWID.</summary>
    public static async Task<(List<string> keys, string? error)> GenerateChromeKeysAsync(
        int count, string? portalBaseUrl, string apiSecret, CancellationToken ct = default)
    {
        portalBaseUrl = NormalizeBase(
            string.IsNullOrWhiteSpace(portalBaseUrl) ? DefaultPortalApiUrl : portalBaseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        // The batch is forced into 1..50, for example 0 becomes 1 and 100 becomes 50.
        count = Math.Clamp(count, 1, 50);
        // The URL always has a default here, so only the secret is checked.
        if (string.IsNullOrWhiteSpace(apiSecret))
            return (new List<string>(), "Cloud secret empty — paste API_SECRET in Admin (Cloud secret box).");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/generate-chrome-keys");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { count }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return (new List<string>(), "Portal 401 — API_SECRET mismatch (admin only).");
            if (!resp.IsSuccessStatusCode)
                return (new List<string>(), $"Portal generate-chrome-keys → {(int)resp.StatusCode} {body}");

            // Malformed JSON throws here and comes back as an error string with an empty key list.
            using var doc = JsonDocument.Parse(body);
            var keys = new List<string>();
            if (doc.RootElement.TryGetProperty("keys", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                // Each array item may be an object with license_key or a bare string. Any other
                // shape, and blank keys, are skipped.
                foreach (var el in arr.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("license_key", out var lk))
                    {
                        var s = lk.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) keys.Add(s);
                    }
                    else if (el.ValueKind == JsonValueKind.String)
                    {
                        var s = el.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) keys.Add(s);
                    }
                }
            }
            // A 2xx reply with no usable keys is still an error. It quotes at most the first 200
            // characters of the body.
            if (keys.Count == 0)
                return (keys, "Portal returned no keys. " + body[..Math.Min(200, body.Length)]);
            return (keys, null);
        }
        catch (Exception ex)
        {
            return (new List<string>(), "Portal generate-chrome-keys → " + ex.Message);
        }
    }

    /// <summary>Portal D1: mark license revoked (Listing Breakdown / Review Miner kill switch).</summary>
    public static async Task<string?> RevokePortalLicenseAsync(string keyId, string portalBaseUrl,
        string apiSecret, CancellationToken ct = default, string? customerEmail = null)
    {
        portalBaseUrl = NormalizeBase(portalBaseUrl);
        keyId = (keyId ?? "").Trim().ToUpperInvariant();
        apiSecret = (apiSecret ?? "").Trim();
        customerEmail = (customerEmail ?? "").Trim().ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return null; // optional sync — skip if not configured
        // Either a keyId or an email containing '@' is required. An email without '@' is ignored
        // rather than rejected when a keyId is present.
        if (string.IsNullOrWhiteSpace(keyId)
            && (string.IsNullOrWhiteSpace(customerEmail) || !customerEmail.Contains('@')))
            return "keyId or email required";

        try
        {
            string json;
            // The JSON is built by hand. JsonSerializer.Serialize on a string yields a quoted,
            // escaped literal, so key_id is sent as "" when only an email was given. delete_user
            // is always true.
            if (!string.IsNullOrWhiteSpace(customerEmail) && customerEmail.Contains('@'))
            {
                json = $"{{\"key_id\":{JsonSerializer.Serialize(keyId)},\"email\":{JsonSerializer.Serialize(customerEmail)},\"delete_user\":true}}";
            }
            else
            {
                json = $"{{\"key_id\":{JsonSerializer.Serialize(keyId)},\"delete_user\":true}}";
            }
            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/revoke-license");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The "deleted":0 test is a literal substring match. It only fires for compact JSON
            // with no space after the colon. Addresses with the excluded internal suffix are never
            // sent to delete-user.
            if (resp.IsSuccessStatusCode)
            {
                // Also delete user by email if key deletion didn't catch it (e.g., key link mismatch)
                if (!string.IsNullOrWhiteSpace(customerEmail)
                    && customerEmail.Contains('@')
                    && !customerEmail.EndsWith("@keys.aldevel.internal", StringComparison.OrdinalIgnoreCase)
                    && body.Contains("\"deleted\":0", StringComparison.OrdinalIgnoreCase))
                {
                    // Key wasn't found but user has email, so explicitly delete by email
                    var delErr = await DeletePortalUserAsync(customerEmail, portalBaseUrl, apiSecret, ct).ConfigureAwait(false);
                    // A failed follow-up delete replaces the revoke's success, so the caller sees
                    // an error even though the revoke call itself returned 2xx.
                    if (delErr != null) return delErr;
                }
                return null;
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "Portal 401 — API_SECRET mismatch (admin only).";
            // Any 404 counts as "skip" here. The other portal calls also require "not found" in
            // the body.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return null; // optional sync — skip if not found
            return $"Portal revoke-license → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Portal revoke-license → " + ex.Message;
        }
    }

    /// <summary>Admin: permanently delete a portal user by email (admin only).</summary>
    public static async Task<string?> DeletePortalUserAsync(string email, string portalBaseUrl,
        string apiSecret, CancellationToken ct = default)
    {
        portalBaseUrl = NormalizeBase(portalBaseUrl);
        email = (email ?? "").Trim().ToLowerInvariant();
        apiSecret = (apiSecret ?? "").Trim();

        // Missing portal URL or secret returns null, so a skipped delete looks the same as a
        // completed one.
        if (string.IsNullOrWhiteSpace(portalBaseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return null; // optional sync — skip if not configured
        // The email must contain '@'. It is lower-cased and trimmed before sending.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return "email required";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, portalBaseUrl + "/api/admin/delete-user");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { email }, JsonOpts),
                Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "Portal 401 — API_SECRET mismatch.";
            return $"Portal delete-user → {(int)resp.StatusCode} {body}";
        }
        catch (Exception ex)
        {
            return "Portal delete-user → " + ex.Message;
        }
    }

    /// <summary>Null = could not check; true = revoked; false = valid</summary>
    public static async Task<bool?> IsRevokedAsync(string keyId, string? cloudBaseUrl, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBase(cloudBaseUrl);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(keyId)) return null;
        try
        {
            var url = baseUrl + "/check?keyId=" + Uri.EscapeDataString(keyId.Trim());
            using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(txt);
            if (doc.RootElement.TryGetProperty("valid", out var v))
                return !v.GetBoolean();
        }
        catch { /* offline — do not block */ }
        return null;
    }

    public static async Task<List<CloudActivation>?> FetchActivationsAsync(string baseUrl, string apiSecret,
        CancellationToken ct = default)
    {
        var b = NormalizeBase(baseUrl);
        // The secret is not trimmed here. Any failure returns null, so null means "unknown", not
        // "no activations".
        if (string.IsNullOrWhiteSpace(b) || string.IsNullOrWhiteSpace(apiSecret))
            return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, b + "/activations");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Expects an object with an "activations" array. A missing array yields null.
            var wrap = JsonSerializer.Deserialize<ActivationsWrap>(txt, JsonOpts);
            return wrap?.Activations;
        }
        catch { return null; }
    }

    private sealed class PortalLicensesWrap
    {
        public List<PortalLicenseRow>? Licenses { get; set; }
    }

    /// <summary>
    /// Explicit snake_case names take precedence over the camelCase policy, matching the portal's
    /// column names.
    /// </summary>
    public sealed class PortalLicenseRow
    {
        [JsonPropertyName("key_id")] public string? KeyId { get; set; }
        [JsonPropertyName("license_key")] public string? LicenseKey { get; set; }
        [JsonPropertyName("bound_hwid")] public string? BoundHwid { get; set; }
        [JsonPropertyName("user_email")] public string? UserEmail { get; set; }
        [JsonPropertyName("discord_user_id")] public string? DiscordUserId { get; set; }
        [JsonPropertyName("discord_username")] public string? DiscordUsername { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("expires_utc")] public string? ExpiresUtc { get; set; }
        [JsonPropertyName("license_type")] public string? LicenseType { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
    }

    /// <summary>Hub / escrow sync — all non-revoked Portal rows for admin matching.</summary>
    public static async Task<List<PortalLicenseRow>?> FetchPortalLicensesAsync(string? portalBaseUrl,
        string apiSecret, CancellationToken ct = default)
    {
        // Expects an object with a "licenses" array. Any non-2xx reply or bad JSON returns null.
        var baseUrl = NormalizeBase(string.IsNullOrWhiteSpace(portalBaseUrl) ? DefaultPortalApiUrl : portalBaseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/admin/licenses");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var wrap = JsonSerializer.Deserialize<PortalLicensesWrap>(txt, JsonOpts);
            return wrap?.Licenses;
        }
        catch { return null; }
    }

    /// <summary>Portal D1: reset HWID-era keyword licenses + clear stale Cloud /check blocks.</summary>
    public static async Task<(bool ok, string? message)> RepairPortalLicenseLinksAsync(string? portalBaseUrl,
        string apiSecret, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBase(string.IsNullOrWhiteSpace(portalBaseUrl) ? DefaultPortalApiUrl : portalBaseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return (false, "Portal URL/secret empty");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/admin/repair-license-links");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            // The endpoint takes no parameters, but an empty JSON object is still sent as the
            // body.
            req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (false, $"Portal repair → {(int)resp.StatusCode} {txt}");
            // On success the raw response text is passed back as the message.
            return (true, txt);
        }
        catch (Exception ex)
        {
            return (false, "Portal repair → " + ex.Message);
        }
    }

    /// <summary>Load orders/keys/revoked list from Cloud KV (shared across laptop + desktop).</summary>
    public static async Task<(AdminCloudState? state, string? error)> PullAdminStateAsync(string baseUrl, string apiSecret,
        CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return (null, "Cloud URL or secret is empty in Admin settings.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/admin-state");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // 401 is tested before the general failure check, so a secret mismatch gets the
            // step-by-step guidance instead of a raw status line.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return (null, "401 Unauthorized — Cloud secret does NOT match Cloudflare API_SECRET.\n\n" +
                    "Fix:\n" +
                    "1. Cloudflare → your Worker → Settings → Variables\n" +
                    "2. Find secret named exactly: API_SECRET\n" +
                    "3. Copy/reset it and paste the SAME value into Admin → Cloud secret\n" +
                    "4. Save config → Sync from cloud again\n\n" +
                    "Also check Cloud API URL is just https://xxx.workers.dev (no /admin-state).");
            if (!resp.IsSuccessStatusCode)
                return (null, $"Cloud pull → {(int)resp.StatusCode} {txt}");
            // A response body of literal "null" deserializes to null, giving (null, null). Callers
            // must check state as well as error.
            var state = JsonSerializer.Deserialize<AdminCloudState>(txt, JsonOpts);
            return (state, null);
        }
        catch (Exception ex)
        {
            return (null, "Cloud pull → " + ex.Message);
        }
    }

    /// <summary>Save orders + keys + revoked list to Cloud KV.</summary>
    public static async Task<string?> PushAdminStateAsync(AdminKeyStore? store, string baseUrl, string apiSecret,
        CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(apiSecret))
            return "Cloud URL/secret not set";
        try
        {
            var state = new AdminCloudState
            {
                Keys = store!.Keys.Select(CloudKeyDto.FromStored).ToList(),
                RevokedKeyIds = store.RevokedKeyIds.ToList(),
                FreeWeekUsedHwids = (store.FreeWeekUsedHwids ?? new List<FreeWeekHwidEntry>()).ToList()
            };
            var json = JsonSerializer.Serialize(state, JsonOpts);
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/admin-state");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // 401 is tested before success. The body is read only on other failures.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return "401 Unauthorized — Cloud secret ≠ Cloudflare API_SECRET. Fix in Worker Settings → Variables.";
            if (resp.IsSuccessStatusCode) return null;
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return $"Cloud push → {(int)resp.StatusCode} {txt}";
        }
        catch (Exception ex)
        {
            return "Cloud push → " + ex.Message;
        }
    }

    /// <summary>Returns human-readable test results for Admin UI.</summary>
    public static async Task<string> TestConnectionAsync(string baseUrl, string? apiSecret, CancellationToken ct = default)
    {
        baseUrl = NormalizeBase(baseUrl);
        apiSecret = (apiSecret ?? "").Trim();
        var sb = new StringBuilder();
        sb.AppendLine("URL: " + baseUrl);

        try
        {
            // The health check needs no secret. If it fails, the auth step is skipped and the
            // report ends here. An empty base gives a relative URI, which throws and is reported
            // the same way.
            using var resp = await Http.GetAsync(baseUrl + "/health", ct).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            sb.AppendLine($"Health: {(int)resp.StatusCode} {txt}");
        }
        catch (Exception ex)
        {
            sb.AppendLine("Health FAILED: " + ex.Message);
            sb.AppendLine("→ Wrong Cloud API URL, or Worker not deployed.");
            return sb.ToString();
        }

        // The auth step is skipped when the secret is empty, so the report stops after Health.
        if (string.IsNullOrWhiteSpace(apiSecret))
        {
            sb.AppendLine("Secret: EMPTY — paste API_SECRET from Cloudflare into Admin.");
            return sb.ToString();
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/admin-state");
            req.Headers.TryAddWithoutValidation("X-Api-Key", apiSecret);
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var txt = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is cut to 200 characters. A non-401 failure adds only this status line.
            sb.AppendLine($"Auth /admin-state: {(int)resp.StatusCode} {txt[..Math.Min(200, txt.Length)]}");
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                sb.AppendLine();
                sb.AppendLine("401 = secret mismatch. In Cloudflare Worker:");
                sb.AppendLine("  Settings → Variables and Secrets");
                sb.AppendLine("  Name must be exactly: API_SECRET");
                sb.AppendLine("  Value must EXACTLY match Admin Cloud secret (no quotes, no spaces).");
                sb.AppendLine("  After changing secret, Deploy is NOT needed for secrets but wait a few seconds.");
            }
            else if (resp.IsSuccessStatusCode)
                sb.AppendLine("SUCCESS — cloud auth works. Use Sync from cloud.");
        }
        catch (Exception ex)
        {
            sb.AppendLine("Auth test FAILED: " + ex.Message);
        }

        return sb.ToString();
    }

    private sealed class ActivationsWrap
    {
        public List<CloudActivation>? Activations { get; set; }
    }
}
