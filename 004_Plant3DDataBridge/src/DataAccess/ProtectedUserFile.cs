using System.Security.Cryptography;
using System.Text;

namespace Plant3DDataBridge.DataAccess;

/// <summary>
/// Small secrets (stored passwords) kept per Windows user under local app data, encrypted with
/// the user's data-protection key (DPAPI, CurrentUser scope) so another account cannot read them.
/// </summary>
internal static class ProtectedUserFile
{
    // Binds the encrypted bytes to this use, so a blob made for another purpose does not decrypt;
    // another use passes its own entropy.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarmeVia.DataBridge.ProtectedUserFile.v1");

    /// <summary>The folder for one kind of secret, created when missing.</summary>
    public static string Root(string subfolder)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVia", "DataBridge", subfolder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>64 lowercase hex characters of the text's SHA-256, for file names that reveal nothing.</summary>
    public static string Hash(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
    }

    public static void Write(string path, byte[] plain, byte[]? entropy = null)
    {
        var protectedBytes = ProtectedData.Protect(plain, entropy ?? Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>The caller clears the returned bytes after use.</summary>
    public static byte[] Read(string path, byte[]? entropy = null)
    {
        try { return ProtectedData.Unprotect(File.ReadAllBytes(path), entropy ?? Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException)
        {
            throw new InvalidOperationException("The stored password cannot be read by this Windows user. Store it again.");
        }
    }
}
