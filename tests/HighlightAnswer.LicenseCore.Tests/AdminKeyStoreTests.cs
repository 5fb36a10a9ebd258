using System.Text.Json;

namespace HighlightAnswer.LicenseCore.Tests;

public sealed class AdminKeyStoreTests : LicenseTestBase
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    [Fact]
    public void AddNew_SavesParsableKeyThatLoadReadsBack()
    {
        var row = new AdminKeyStore().AddNew(LicenseDuration.Month, "alice", "first");

        var loaded = AdminKeyStore.Load().FindByKeyId(row.KeyId.ToLowerInvariant())!;
        Assert.Equal(KeyStatus.Unused, loaded.Status);
        Assert.Equal(("M", "alice", 1), (loaded.DurationCode, loaded.Customer, loaded.MaxDevices));
        Assert.True(LicenseKeyCodec.TryParse(loaded.KeyString, out var parsed, out _));
        Assert.Equal(row.KeyId, parsed!.KeyId);
    }

    [Fact]
    public void AddBulk_GivesUniqueKeysOneBulkNumber()
    {
        var store = new AdminKeyStore();
        var rows = store.AddBulk(5000, LicenseDuration.Week, "7");

        Assert.Equal(5000, rows.Select(r => r.KeyId).Distinct().Count());
        Assert.All(rows, r => Assert.Equal("007", r.BulkFileNumber));
        Assert.Equal("008", store.NextBulkFileNumber());
        Assert.Equal(5000, AdminKeyStore.Load().Keys.Count);
        Assert.Equal("AB-1", AdminKeyStore.NormalizeBulkFileNumber(" ab-1 "));
        Assert.Throws<ArgumentOutOfRangeException>(() => store.AddBulk(5001, LicenseDuration.Week, "8"));
        Assert.Throws<ArgumentException>(() => store.AddBulk(1, LicenseDuration.Week, " "));
    }

    [Fact]
    public void ImportExistingHa1_StoresValidKey_RefusesInvalidOrDead()
    {
        var store = new AdminKeyStore();
        var row = store.ImportExistingHa1(" " + LicenseKeyCodec.Generate(LicenseDuration.Lifetime).ToLowerInvariant(),
            LicenseDuration.Lifetime, "bob");
        Assert.Equal("L", AdminKeyStore.Load().FindByKeyId(row.KeyId)!.DurationCode);

        Assert.Contains("Malformed", Assert.Throws<ArgumentException>(
            () => store.ImportExistingHa1("HA1-NOPE", LicenseDuration.Month)).Message);

        var remote = LicenseKeyCodec.Generate(LicenseDuration.Month); // first seen through an activation report
        Assert.Null(store.ApplyActivationReport(ReportOf(License(remote, "PCR"))));
        Assert.Equal(remote, store.ImportExistingHa1(remote, LicenseDuration.Month).KeyString);

        var dead = LicenseKeyCodec.Generate(LicenseDuration.Day);
        store.DeleteForever(store.ImportExistingHa1(dead, LicenseDuration.Day).KeyId);
        Assert.Throws<InvalidOperationException>(() => store.ImportExistingHa1(dead, LicenseDuration.Day));
    }

    [Fact]
    public void KeyLists_SortKeysByStatus()
    {
        var store = new AdminKeyStore();
        var unused = store.AddNew(LicenseDuration.Month);
        var active = store.AddNew(LicenseDuration.Month);
        var old = store.AddNew(LicenseDuration.Day);
        store.MarkActivated(active.KeyId, "PCA");
        store.MarkActivated(old.KeyId, "PCB");
        old.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        store.RefreshStatuses();

        Assert.Equal(new[] { unused.KeyId }, store.UnactivatedKeys().Select(k => k.KeyId));
        Assert.Equal(new[] { active.KeyId }, store.ActivatedKeys().Select(k => k.KeyId));
        Assert.Equal(new[] { old.KeyId }, store.ExpiredKeys().Select(k => k.KeyId));
        Assert.Equal(new[] { active.KeyId, unused.KeyId }.Order(), store.ActiveListingKeys().Select(k => k.KeyId).Order());
        Assert.False(store.IsDead(unused.KeyId));
        Assert.False(store.IsDead(null));
    }

    [Fact]
    public void ActivationReport_MarksKeyActive_AndRefusesBadReportsAndSecondPc()
    {
        var store = new AdminKeyStore();
        var row = store.AddNew(LicenseDuration.Month);
        var first = ReportOf(License(row.KeyString, "PCA"));

        var altered = ReportOf(License(row.KeyString, "PCA"));
        altered.Hwid = "PCZ";
        Assert.Equal("Invalid report signature.", store.ApplyActivationReport(altered));
        Assert.Equal("Invalid report signature.", store.ApplyActivationReport(new ActivationReport { KeyId = row.KeyId, Hwid = "PCA" }));

        Assert.Null(store.ApplyActivationReport(first));
        Assert.Equal((KeyStatus.Active, "PCA"), (row.Status, row.ActivatedHwid));
        Assert.Equal(first.ExpiresUtc, AdminKeyStore.Load().FindByKeyId(row.KeyId)!.ExpiresUtc);
        Assert.Null(store.ApplyActivationReport(first)); // same PC again
        Assert.Contains("already locked to another PC", store.ApplyActivationReport(ReportOf(License(row.KeyString, "PCB"))));

        var marked = store.AddNew(LicenseDuration.Week);
        store.MarkActivated(marked.KeyId, "pcm");
        var reloaded = AdminKeyStore.Load().FindByKeyId(marked.KeyId)!;
        Assert.Equal((KeyStatus.Active, "PCM"), (reloaded.Status, reloaded.ActivatedHwid));
        Assert.NotNull(reloaded.ExpiresUtc);
    }

    [Fact]
    public void ActivationReport_AllowsOneFreeWeekKeyPerPc()
    {
        var store = new AdminKeyStore();
        var first = store.AddNew(LicenseDuration.FreeWeek);
        var second = store.AddNew(LicenseDuration.FreeWeek);

        Assert.Null(store.ApplyActivationReport(ReportOf(License(first.KeyString, "PCF"))));
        Assert.Contains("already used a free 1-week", store.ApplyActivationReport(ReportOf(License(second.KeyString, "PCF"))));
        Assert.Null(store.ApplyActivationReport(ReportOf(License(second.KeyString, "PCG"))));
        Assert.Equal(new[] { "PCF", "PCG" }, AdminKeyStore.Load().FreeWeekUsedHwids.Select(e => e.Hwid));
    }

    [Fact]
    public async Task RevokeAsync_KillsKeyLocally_AndLicenceCheckRefusesIt()
    {
        var store = new AdminKeyStore();
        var row = store.AddNew(LicenseDuration.Month);
        var lic = Activate(row.KeyString);
        Assert.True(LocalLicense.CheckCurrentMachine().Success);

        var message = await store.RevokeAsync(row.KeyId.ToLowerInvariant());

        Assert.StartsWith("Key killed locally, but Cloud URL/secret is not set", message);
        Assert.True(AdminKeyStore.Load().IsDead(row.KeyId));
        Assert.Null(AdminKeyStore.Load().FindByKeyId(row.KeyId));
        Assert.Equal("Key is revoked/deleted.", store.ApplyActivationReport(ReportOf(lic)));
        Assert.Contains("deleted/revoked", LocalLicense.CheckCurrentMachine().Message);
    }

    [Fact]
    public async Task RevokeBulkAsync_KillsEveryKeyOfTheBatch()
    {
        var store = new AdminKeyStore();
        var batch = store.AddBulk(3, LicenseDuration.Week, "100");
        store.Keys.Add(new StoredKey { KeyId = "OLD001", Notes = "gift | bulk #100" }); // row from before BulkFileNumber
        var keep = store.AddNew(LicenseDuration.Week);
        var nextBatch = store.AddBulk(1, LicenseDuration.Week, "1000"); // its note "bulk #1000" holds "bulk #100"

        var (killed, error) = await store.RevokeBulkAsync("100");

        Assert.Equal(4, killed);
        Assert.StartsWith("Keys killed locally, but Cloud is not configured", error);
        Assert.Equal(new[] { nextBatch[0].KeyId, keep.KeyId }, AdminKeyStore.Load().Keys.Select(k => k.KeyId));
        Assert.All(batch, r => Assert.True(store.IsDead(r.KeyId)));
        Assert.Equal(0, store.RevokeBulk("100"));
    }

    [Fact]
    public async Task ResetHwidAsync_FreesKeyForAnotherPc()
    {
        var store = new AdminKeyStore();
        var row = store.AddNew(LicenseDuration.Month);
        store.MarkActivated(row.KeyId, "PCA");

        Assert.StartsWith("HWID cleared locally, but Cloud URL/secret is not set", await store.ResetHwidAsync(row.KeyId));
        var reloaded = AdminKeyStore.Load().FindByKeyId(row.KeyId)!;
        Assert.Equal(KeyStatus.Unused, reloaded.Status);
        Assert.Empty(reloaded.GetDeviceHwids());
        Assert.Null(store.ApplyActivationReport(ReportOf(License(row.KeyString, "PCB"))));
        Assert.Equal("Key not found in local list. Sync from cloud first.", await store.ResetHwidAsync("NOPE"));
    }

    [Fact]
    public async Task AddDeviceSlotAsync_LetsASecondPcActivate()
    {
        var store = new AdminKeyStore();
        var row = store.AddNew(LicenseDuration.Month);
        Assert.Null(store.ApplyActivationReport(ReportOf(License(row.KeyString, "PCA"))));

        Assert.StartsWith("Device slot added locally, but Cloud URL/secret is not set", await store.AddDeviceSlotAsync(row.KeyId));
        Assert.Equal(2, AdminKeyStore.Load().FindByKeyId(row.KeyId)!.MaxDevices);
        Assert.Null(store.ApplyActivationReport(ReportOf(License(row.KeyString, "PCB"))));
        Assert.Equal(new[] { "PCA", "PCB" }, row.GetDeviceHwids());
        Assert.Contains("already used on 2/2 devices", store.ApplyActivationReport(ReportOf(License(row.KeyString, "PCC"))));
    }

    [Fact]
    public void MergeCloudState_UpdatesAndAddsKeys_RevokedIdsStayDead()
    {
        var store = new AdminKeyStore();
        var local = store.AddNew(LicenseDuration.Month);
        var remote = LicenseKeyCodec.Generate(LicenseDuration.Week); // reported here before its row came from the cloud
        Assert.Null(store.ApplyActivationReport(ReportOf(License(remote, "PCR"))));
        var reported = store.Keys[0];
        var json = $$"""
            {"keys":[{"keyId":"{{local.KeyId}}","status":1,"customer":"carol","activatedHwid":"pcz","maxDevices":2},
                     {"keyId":"{{reported.KeyId}}","keyString":"{{remote}}","status":1},
                     {"keyId":"new001","durationCode":"W","keyString":"(from cloud)","status":0},
                     {"keyId":"DEAD01","durationCode":"M","status":1}],
             "revokedKeyIds":["dead01"],
             "freeWeekUsedHwids":[{"hwid":"pcf","keyId":"f1"}],
             "discordByKeyId":{"NEW001":"12345"} }
            """;

        store.MergeCloudState(JsonSerializer.Deserialize<AdminCloudState>(json, Web));

        var saved = AdminKeyStore.Load();
        var merged = saved.FindByKeyId(local.KeyId)!;
        Assert.Equal((KeyStatus.Active, "carol", "PCZ", 2), (merged.Status, merged.Customer, merged.ActivatedHwid, merged.MaxDevices));
        Assert.Equal(("W", "12345"), (saved.FindByKeyId("NEW001")!.DurationCode, saved.FindByKeyId("NEW001")!.DiscordUserId));
        Assert.Equal(remote, saved.FindByKeyId(reported.KeyId)!.KeyString);
        Assert.Null(saved.FindByKeyId("DEAD01"));
        Assert.True(saved.IsDead("dead01"));
        Assert.Equal("PCF", saved.FreeWeekUsedHwids.Single().Hwid);
    }

    [Fact]
    public void MergeCloudActivationsAndPortalLicenses_MarkKeysActive()
    {
        var store = new AdminKeyStore();
        var free = store.AddNew(LicenseDuration.FreeWeek);
        var dead = store.AddNew(LicenseDuration.Month);
        store.DeleteForever(dead.KeyId);
        var acts = JsonSerializer.Deserialize<List<CloudActivation>>($$"""
            [{"keyId":"{{free.KeyId}}","durationCode":"F","hwid":"pcq","customerName":"dan","activatedUtc":"2026-12-01T00:00:00Z"},
             {"keyId":"{{dead.KeyId}}","hwid":"pcq"}]
            """, Web);

        store.MergeCloudActivations(acts);

        Assert.Equal((KeyStatus.Active, "PCQ", "dan"), (free.Status, free.ActivatedHwid, free.Customer));
        Assert.Equal("PCQ", store.FreeWeekUsedHwids.Single().Hwid);
        Assert.Null(store.FindByKeyId(dead.KeyId));

        var rows = JsonSerializer.Deserialize<List<CloudLicenseApi.PortalLicenseRow>>($$"""
            [{"key_id":"chr001","license_type":"CHROME_LIFETIME","user_email":"eve@example.com","bound_hwid":"pcr"},
             {"key_id":"{{free.KeyId}}","license_type":"FREEWEEK","status":"EXPIRED"},
             {"key_id":"{{dead.KeyId}}","license_type":"LIFETIME"}]
            """);
        Assert.Equal(2, store.MergePortalLicenses(rows));

        var chrome = AdminKeyStore.Load().FindByKeyId("CHR001")!;
        Assert.Equal(("C", "eve@example.com", KeyStatus.Active, "PCR"), (chrome.DurationCode, chrome.Customer, chrome.Status, chrome.ActivatedHwid));
        Assert.Equal(KeyStatus.Expired, free.Status);
        Assert.Null(store.FindByKeyId(dead.KeyId));
    }
}
