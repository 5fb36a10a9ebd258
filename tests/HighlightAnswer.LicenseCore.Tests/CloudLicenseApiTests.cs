using System.Text.Json;

namespace HighlightAnswer.LicenseCore.Tests;

/// <summary>Cloud and portal calls, each against the always-refusing stand-in on 127.0.0.1.</summary>
public sealed class CloudLicenseApiTests(StandInServer standIn) : LicenseTestBase, IClassFixture<StandInServer>
{
    private const string Secret = "test-secret";
    private readonly string url = standIn.Url;

    [Fact]
    public void UrlRules_TrustOnlyTheOfficialWorker()
    {
        Assert.Equal("https://a.example", CloudLicenseApi.NormalizeBase(" https://a.example/activate/ "));
        Assert.True(CloudLicenseApi.IsOfficialBase(CloudLicenseApi.OfficialBase + "/"));
        Assert.False(CloudLicenseApi.IsOfficialBase("http://" + CloudLicenseApi.OfficialHost));
        Assert.False(CloudLicenseApi.IsOfficialBase(CloudLicenseApi.OfficialBase + "/x"));
        Assert.Equal(CloudLicenseApi.OfficialBase, CloudLicenseApi.TrustedBase("https://typo.example"));
        Assert.True(CloudLicenseApi.IsOfficialManifest(CloudLicenseApi.OfficialBase + "/update/manifest"));
        Assert.False(CloudLicenseApi.IsOfficialManifest("https://typo.example/update/manifest"));
        Assert.False(CloudLicenseApi.IsConfigured(new SellerConfig()));
        Assert.True(CloudLicenseApi.IsConfigured(new SellerConfig { CloudApiUrl = url }));
    }

    [Fact]
    public async Task ReportActivation_GivesTheServersRefusal()
    {
        var lic = License(LicenseKeyCodec.Generate(LicenseDuration.Month));
        var error = await CloudLicenseApi.ReportActivationAsync(ReportOf(lic), new SellerConfig { CloudApiUrl = url });
        Assert.StartsWith("Cloud activate → 403 {\"error\"", error);
        Assert.Equal("Cloud not configured", await CloudLicenseApi.ReportActivationAsync(ReportOf(lic), new SellerConfig()));
    }

    [Fact]
    public async Task AskAboutKey_InvalidMeansRefusedAndRevoked()
    {
        Assert.False(await CloudLicenseApi.IsHwidAllowedAsync("KEY1", Hwid.Get(), url));
        Assert.True(await CloudLicenseApi.IsRevokedAsync("KEY1", url));
        Assert.Null(await CloudLicenseApi.IsRevokedAsync("KEY1", ""));
    }

    [Fact]
    public async Task CloudAdminCalls_ReportTheRefusal()
    {
        Assert.StartsWith("Cloud revoke → 403", await CloudLicenseApi.RevokeAsync("KEY1", url, Secret));
        Assert.Equal("Cloud URL/secret not set", await CloudLicenseApi.RevokeAsync("KEY1", url, ""));
        Assert.StartsWith("Cloud set-max-devices → 403", await CloudLicenseApi.SetMaxDevicesAsync("KEY1", 2, url, Secret));
        Assert.StartsWith("Cloud reset-hwid → 403", await CloudLicenseApi.ResetHwidAsync("KEY1", url, Secret));
        Assert.Null(await CloudLicenseApi.FetchActivationsAsync(url, Secret));
        var (state, error) = await CloudLicenseApi.PullAdminStateAsync(url, Secret);
        Assert.Null(state);
        Assert.StartsWith("Cloud pull → 403", error);
        Assert.StartsWith("Cloud push → 403", await CloudLicenseApi.PushAdminStateAsync(new AdminKeyStore(), url, Secret));
        var report = await CloudLicenseApi.TestConnectionAsync(url, Secret);
        Assert.Contains("Health: 403", report);
        Assert.Contains("Auth /admin-state: 403", report);
        Assert.Contains("Secret: EMPTY", await CloudLicenseApi.TestConnectionAsync(url, null));
    }

    [Fact]
    public async Task PortalAdminCalls_ReportTheRefusal()
    {
        Assert.StartsWith("Portal set-max-devices → 403", await CloudLicenseApi.SetPortalMaxDevicesAsync("KEY1", 2, url, Secret));
        Assert.Null(await CloudLicenseApi.SetPortalMaxDevicesAsync("KEY1", 2, url, "")); // optional sync skipped
        var (extendError, extended) = await CloudLicenseApi.ExtendLicenseAsync("KEY1", "1m", null, url, Secret);
        Assert.StartsWith("Portal extend-license → 403", extendError);
        Assert.Null(extended);
        Assert.StartsWith("Portal reset-hwid → 403", await CloudLicenseApi.ResetPortalHwidAsync("KEY1", url, Secret));
        var (keys, keysError) = await CloudLicenseApi.GenerateChromeKeysAsync(3, url, Secret);
        Assert.Empty(keys);
        Assert.StartsWith("Portal generate-chrome-keys → 403", keysError);
        Assert.StartsWith("Portal revoke-license → 403", await CloudLicenseApi.RevokePortalLicenseAsync("KEY1", url, Secret, default, "a@b.example"));
        Assert.StartsWith("Portal delete-user → 403", await CloudLicenseApi.DeletePortalUserAsync("a@b.example", url, Secret));
        Assert.Null(await CloudLicenseApi.FetchPortalLicensesAsync(url, Secret));
        var (repaired, repairMessage) = await CloudLicenseApi.RepairPortalLicenseLinksAsync(url, Secret);
        Assert.False(repaired);
        Assert.StartsWith("Portal repair → 403", repairMessage);
    }

    [Fact]
    public async Task StoreSync_StopsAtTheRefusedPull()
    {
        var store = new AdminKeyStore();
        var row = store.AddNew(LicenseDuration.Month);

        Assert.StartsWith("Cloud pull → 403", await store.FullCloudSyncAsync(url, Secret));
        Assert.StartsWith("Cloud pull → 403", await store.PullCloudOnlyAsync(url, Secret));
        Assert.Equal(new[] { row.KeyId }, AdminKeyStore.Load().Keys.Select(k => k.KeyId));
    }

    [Fact]
    public async Task StoreAdminCalls_ChangeLocally_AndReportTheCloudRefusal()
    {
        var store = new AdminKeyStore();
        var revoked = store.AddNew(LicenseDuration.Month);
        var reset = store.AddNew(LicenseDuration.Month);
        store.MarkActivated(reset.KeyId, "PCA");
        store.AddBulk(2, LicenseDuration.Day, "9");

        Assert.StartsWith("Key killed locally, but cloud revoke FAILED:\nCloud revoke → 403", await store.RevokeAsync(revoked.KeyId, url, Secret));
        Assert.True(store.IsDead(revoked.KeyId));
        Assert.StartsWith("Device slot saved locally, but license cloud failed:\nCloud set-max-devices → 403",
            await store.AddDeviceSlotAsync(reset.KeyId, url, Secret));
        var (killed, bulkError) = await store.RevokeBulkAsync("9", url, Secret);
        Assert.Equal(2, killed);
        Assert.StartsWith("Cloud push → 403", bulkError);

        // With no URL passed, the admin's settings file beside keys-db.json is used.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new AdminSettings { CloudApiUrl = url, CloudApiSecret = Secret }));
        Assert.StartsWith("HWID cleared locally, but license cloud failed:\nCloud reset-hwid → 403", await store.ResetHwidAsync(reset.KeyId));
        Assert.Equal(KeyStatus.Unused, AdminKeyStore.Load().FindByKeyId(reset.KeyId)!.Status);
    }
}
