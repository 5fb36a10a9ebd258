// The seller's and the customer's part in order, against the cloud URL given as the first argument.
using HighlightAnswer.LicenseCore;

var cloudUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8787";
const string cloudSecret = "example-secret";

// Seller: generate a key into keys-db.json (beside this program).
var store = AdminKeyStore.Load();
var row = store.AddNew(LicenseDuration.Month, "example customer");
Console.WriteLine("Key: " + row.KeyString);

// Customer: activate the key on this PC, then check the licence.
if (!LicenseKeyCodec.TryParse(row.KeyString, out var parsed, out var error))
{
    Console.WriteLine("Key refused: " + error);
    return 1;
}
var lic = LocalLicense.CreateFromKey(parsed!);
lic.Save();
Console.WriteLine("Check: " + LocalLicense.CheckCurrentMachine().Message);

// Customer: report the activation to the cloud.
var report = new ActivationReport
{
    KeyId = lic.KeyId, Hwid = lic.Hwid, DurationCode = lic.DurationCode, ActivatedUtc = lic.ActivatedUtc,
    ExpiresUtc = lic.ExpiresUtc, KeyFingerprint = lic.KeyFingerprint, Signature = lic.Signature,
    MachineName = Environment.MachineName,
};
var cloudError = await CloudLicenseApi.ReportActivationAsync(report, new SellerConfig { CloudApiUrl = cloudUrl });
Console.WriteLine("Cloud: " + (cloudError ?? "activation recorded."));

// Seller: revoke the key, locally and in the cloud.
Console.WriteLine("Revoke: " + (await store.RevokeAsync(row.KeyId, cloudUrl, cloudSecret) ?? "revoked everywhere."));

// Customer: the licence check now refuses the key.
Console.WriteLine("Check: " + LocalLicense.CheckCurrentMachine().Message);
return 0;
