using System.Security.Cryptography;

namespace EvmeTec.Operations;

/// <summary>
/// The bearer credential of the admin channel: 64 hex characters in the data root's admin-token
/// file, created by the installer and read by the service and the CLI.
/// </summary>
public static class AdminCredential
{
    public static void Ensure(string root)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "admin-token");
        if (File.Exists(path)) return;
        try
        {
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            output.Write(System.Text.Encoding.ASCII.GetBytes(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))));
            output.Flush(flushToDisk: true);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another installer step created it first; that credential stands.
        }
    }

    public static string Read(string path)
    {
        var token = File.ReadAllText(path).Trim();
        return token.Length == 64 && token.All(char.IsAsciiHexDigit)
            ? token
            : throw new InvalidDataException("The administrative credential is malformed.");
    }
}
