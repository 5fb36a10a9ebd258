namespace HighlightAnswer.LicenseCore.Tests;

public sealed class LocalLicenseTests : LicenseTestBase
{
    [Fact]
    public void Tiers_MapCodesNamesAndValidity()
    {
        foreach (var d in Enum.GetValues<LicenseDuration>())
            Assert.Equal(d, LicenseDurationInfo.FromCode(LicenseDurationInfo.Code(d)));
        Assert.Equal(LicenseDuration.FreeWeek, LicenseDurationInfo.FromCode(" 1wf "));
        Assert.False(LicenseDurationInfo.TryFromCode("X", out _));
        Assert.Equal("3-Day Trial", LicenseDurationInfo.DisplayName(LicenseDuration.Trial));
        Assert.Equal(TimeSpan.FromDays(30), LicenseDurationInfo.Validity(LicenseDuration.Month));
        Assert.Null(LicenseDurationInfo.Validity(LicenseDuration.Lifetime));
        Assert.Equal(TimeSpan.Zero, LicenseDurationInfo.Validity(LicenseDuration.Promotion)); // ended 2026-09-22
        Assert.True(LicenseDurationInfo.IsTrialCode("3day"));
        Assert.True(LicenseDurationInfo.IsChromeOnlyCode("CHROME"));
        Assert.True(LicenseDurationInfo.IsFreeWeekPromoCode("FW"));
        Assert.False(LicenseDurationInfo.IsFreeWeekPromoCode("M"));
    }

    [Fact]
    public void ActivateKey_WritesSignedLicenseAndClockSealForThisPc()
    {
        var key = LicenseKeyCodec.Generate(LicenseDuration.Month);
        var lic = Activate("  " + key.ToLowerInvariant() + " ");

        Assert.True(File.Exists(LocalLicense.ClockSealPath));
        var loaded = LocalLicense.Load()!;
        Assert.Equal(Hwid.Get(), loaded.Hwid);
        Assert.Equal("M", loaded.DurationCode);
        Assert.Equal(LocalLicense.Fingerprint(key), loaded.KeyFingerprint);
        Assert.True(loaded.VerifySignature());
        Assert.Equal(lic.ExpiresUtc, loaded.ExpiresUtc);
    }

    [Fact]
    public void TryParse_RejectsMalformedOrAlteredKeys()
    {
        var key = LicenseKeyCodec.Generate(LicenseDuration.Week);
        var altered = key[..4] + (key[4] == 'A' ? 'B' : 'A') + key[5..];
        foreach (var (bad, message) in new[]
        {
            ("  ", "empty"), ("HA2" + key[3..], "Not an HA1"), ("HA1-ABC", "Malformed"),
            (key.Replace("-W-", "-Z-"), "Unknown license type"), (altered, "signature"),
            (key.Replace("-W-", "-L-"), "signature"),
        })
        {
            Assert.False(LicenseKeyCodec.TryParse(bad, out var parsed, out var error));
            Assert.Null(parsed);
            Assert.Contains(message, error);
        }
    }

    [Fact]
    public void Check_PassesForThisPcsLicence()
    {
        Activate(LicenseKeyCodec.Generate(LicenseDuration.Month));
        var result = LocalLicense.CheckCurrentMachine();
        Assert.True(result.Success, result.Message);
        Assert.StartsWith("Licensed until", result.Message);

        Activate(LicenseKeyCodec.Generate(LicenseDuration.Lifetime));
        Assert.Equal("Lifetime license active.", LocalLicense.CheckCurrentMachine().Message);
    }

    [Fact]
    public void Check_RefusesTamperedFile()
    {
        Activate(LicenseKeyCodec.Generate(LicenseDuration.Month));
        var json = File.ReadAllText(LocalLicense.LicensePath);
        File.WriteAllText(LocalLicense.LicensePath, json.Replace("\"DurationCode\": \"M\"", "\"DurationCode\": \"L\""));
        Assert.Equal("License file was tampered with.", LocalLicense.CheckCurrentMachine().Message);
    }

    [Fact]
    public void Check_RefusesAndClearsRevokedKey_AndActivationRefusesIt()
    {
        var key = LicenseKeyCodec.Generate(LicenseDuration.Month);
        var lic = Activate(key);
        RevocationList.PublishAll(new[] { lic.KeyId.ToLowerInvariant() });

        Assert.Contains("deleted/revoked", LocalLicense.CheckCurrentMachine().Message);
        Assert.Null(LocalLicense.Load());
        Assert.Throws<InvalidOperationException>(() => License(key));
    }

    [Fact]
    public void Check_RefusesLicenceOfAnotherPc()
    {
        License(LicenseKeyCodec.Generate(LicenseDuration.Month), "0THER0PC").Save();
        Assert.Contains("different PC", LocalLicense.CheckCurrentMachine().Message);
    }

    [Fact]
    public void Check_RefusesExpiredPromotionKey()
    {
        Activate(LicenseKeyCodec.Generate(LicenseDuration.Promotion));
        Thread.Sleep(20);
        var result = LocalLicense.CheckCurrentMachine();
        Assert.False(result.Success);
        Assert.StartsWith("License expired on", result.Message);
    }

    [Fact]
    public void Check_RefusesClockSetBehindTrustedTime()
    {
        var lic = Activate(LicenseKeyCodec.Generate(LicenseDuration.Lifetime));
        lic.ApplyServerTime(DateTimeOffset.UtcNow.AddDays(1), null); // the server's clock is a day ahead of this PC
        Assert.Equal(LocalLicense.ClockRollbackMessage, LocalLicense.CheckCurrentMachine().Message);
    }

    [Fact]
    public void Check_UpgradesLegacySignature()
    {
        var lic = License(LicenseKeyCodec.Generate(LicenseDuration.Month));
        lic.Signature = lic.ComputeSignatureLegacy();
        lic.Save();

        Assert.True(LocalLicense.CheckCurrentMachine().Success);
        var upgraded = LocalLicense.Load()!;
        Assert.Equal(upgraded.ComputeSignature(), upgraded.Signature);
    }

    [Fact]
    public void OfflineGrace_BlocksAnswersWhenLastOnlineCheckIsTooOld()
    {
        var lic = Activate(LicenseKeyCodec.Generate(LicenseDuration.Month));
        Assert.False(LocalLicense.AnswersBlockedOffline()); // first look seeds the stamp
        Assert.NotEqual(default, LocalLicense.Load()!.LastOnlineOkUtc);

        var serverNow = DateTimeOffset.UtcNow.AddDays(8);
        LocalLicense.Load()!.ApplyServerTime(serverNow, null);
        Assert.True(LocalLicense.AnswersBlockedOffline());

        LocalLicense.StampOnlineOk(lic.KeyId, serverNow);
        Assert.False(LocalLicense.AnswersBlockedOffline());
    }

    [Fact]
    public void OfflineGrace_BlocksTamperedStamps()
    {
        var lic = Activate(LicenseKeyCodec.Generate(LicenseDuration.Month));
        LocalLicense.StampOnlineOk(lic.KeyId, DateTimeOffset.UtcNow);
        var stamped = LocalLicense.Load()!;
        File.WriteAllText(LocalLicense.LicensePath,
            File.ReadAllText(LocalLicense.LicensePath).Replace(stamped.OnlineOkSeal, new string('0', 64)));
        File.WriteAllText(LocalLicense.ClockSealPath, "{}");
        Assert.True(LocalLicense.AnswersBlockedOffline());
    }

    [Fact]
    public void Clear_RemovesLicence()
    {
        Activate(LicenseKeyCodec.Generate(LicenseDuration.Month));
        LocalLicense.Clear();
        Assert.False(File.Exists(LocalLicense.LicensePath));
        Assert.False(File.Exists(LocalLicense.ClockSealPath));
        Assert.Equal("No license activated on this PC.", LocalLicense.CheckCurrentMachine().Message);
    }
}
