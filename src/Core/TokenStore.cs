using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Arch.Core;

/// <summary>
/// The sign-in token, protected with DPAPI for the current user in one file. The token is also
/// kept in memory, so it lasts for the session when the file cannot be written or read.
/// </summary>
public sealed class TokenStore
{
    public const string DefaultFileName = "token.dpapi";

    private readonly string path;
    private readonly object gate = new();
    private string? token;
    private bool loaded;

    public TokenStore(string folder, string? fileName)
    {
        path = Path.Combine(folder, fileName ?? DefaultFileName);
    }

    public string? Load()
    {
        lock (gate)
        {
            if (loaded) return token;
            loaded = true;
            try
            {
                if (File.Exists(path))
                    token = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException) { }
            return token;
        }
    }

    /// <summary>False when the file could not be protected or written; the token is kept in memory all the same.</summary>
    public bool Save(string token)
    {
        lock (gate)
        {
            this.token = token;
            loaded = true;
            try
            {
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, data);
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
            {
                return false;
            }
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            token = null;
            loaded = true;
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
