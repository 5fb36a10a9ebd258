using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HighlightAnswer.LicenseCore.Tests;

/// <summary>Each test gets its own licence folder (the internal overrides) and an empty key database.</summary>
public abstract class LicenseTestBase : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "ha-license-tests", Guid.NewGuid().ToString("N"));
    private static readonly string StoreFolder = Path.GetDirectoryName(AdminKeyStore.StorePath)!;
    protected static readonly string SettingsPath = Path.Combine(StoreFolder, "admin-settings.json");

    protected LicenseTestBase()
    {
        LocalLicense.LicensePathOverride = Path.Combine(folder, "roaming", "license.json");
        LocalLicense.ClockSealPathOverride = Path.Combine(folder, "local", "clock-seal.json");
        ClearStore();
    }

    public void Dispose()
    {
        ClearStore();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        LocalLicense.LicensePathOverride = null;
        LocalLicense.ClockSealPathOverride = null;
    }

    private static void ClearStore()
    {
        File.Delete(AdminKeyStore.StorePath);
        File.Delete(SettingsPath);
    }

    /// <summary>What the desktop app builds on activation: a licence for this key on a PC.</summary>
    protected static LocalLicense License(string key, string? hwid = null)
    {
        Assert.True(LicenseKeyCodec.TryParse(key, out var parsed, out var error), error);
        return LocalLicense.CreateFromKey(parsed!, hwid);
    }

    /// <summary>Activate a key on this PC: license.json and clock-seal.json.</summary>
    protected static LocalLicense Activate(string key)
    {
        var lic = License(key);
        lic.Save();
        return lic;
    }

    /// <summary>The activation report of a fresh licence, signed by that licence.</summary>
    protected static ActivationReport ReportOf(LocalLicense lic) => new()
    {
        KeyId = lic.KeyId, Hwid = lic.Hwid, DurationCode = lic.DurationCode, ActivatedUtc = lic.ActivatedUtc,
        ExpiresUtc = lic.ExpiresUtc, KeyFingerprint = lic.KeyFingerprint, Signature = lic.Signature,
    };
}

/// <summary>The licence-server stand-in from stubs/, started in-process on a free 127.0.0.1 port.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    private WebApplication? app;
    public string Url { get; private set; } = "";

    public async ValueTask InitializeAsync()
    {
        app = await LicenseServerStandIn.StartAsync();
        Url = app.Urls.Single();
    }

    public async ValueTask DisposeAsync() => await app!.DisposeAsync();
}
