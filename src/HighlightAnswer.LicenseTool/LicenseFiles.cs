using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HighlightAnswer.LicenseCore;

/// <summary>This PC's hardware id: a hash of the machine's own id.</summary>
public static class Hwid
{
    public static string Get()
    {
        var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        if (id.Length == 0) id = Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0, 16);
    }
}

/// <summary>Whole-file writes: a temporary file beside the target is moved over it.</summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    public static string ReadAllText(string path) => File.ReadAllText(path);

    public static void DeleteIfExists(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}

/// <summary>The seller's kill list (revoked.json beside license.json); no file = nothing revoked.</summary>
public static class RevocationList
{
    private static string ListPath =>
        Path.Combine(Path.GetDirectoryName(LocalLicense.LicensePath)!, "revoked.json");

    public static bool IsRevoked(string keyId)
    {
        if (!File.Exists(ListPath)) return false;
        var ids = JsonSerializer.Deserialize<List<string>>(AtomicFile.ReadAllText(ListPath)) ?? new List<string>();
        return ids.Contains((keyId ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public static void PublishAll(IEnumerable<string> ids) =>
        AtomicFile.WriteAllText(ListPath, JsonSerializer.Serialize(ids.ToList()));
}
