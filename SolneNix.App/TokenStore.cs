using System.Security.Cryptography;
using System.Text;
using SolneNix.Core.Util;

namespace SolneNix.App;

/// <summary>
/// Holds the sign-in token. It is kept with DPAPI, so only this account on this computer
/// can read it back. The file then cannot be used on another machine or by someone else's login.
/// </summary>
static class TokenStore
{
    /// <summary>
    /// The same extra bytes must be given to both Protect and Unprotect; changing them makes every
    /// saved token unreadable, which Load treats as signed out.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelvaFen.SolneNix.token.v1");
    private static string? _cached;

    /// <summary>The token, or nothing if there is none or it cannot be read.</summary>
    public static string? Token => _cached;

    public static string? Load()
    {
        try
        {
            if (!File.Exists(AppInfo.TokenFile))
            {
                _cached = null;
                return null;
            }
            var protectedBytes = File.ReadAllBytes(AppInfo.TokenFile);
            var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var token = Encoding.UTF8.GetString(plain);
            // Text without the expected start is treated as no token rather than sent to the
            // server.
            var result = token.StartsWith("dod_", StringComparison.Ordinal) ? token : null;
            _cached = result;
            return result;
        }
        catch (CryptographicException)
        {
            // A token copied from another computer cannot be opened. Treat it as signed out.
            _cached = null;
            return null;
        }
        catch (IOException)
        {
            _cached = null;
            return null;
        }
    }

    public static void Save(string token)
    {
        Directory.CreateDirectory(AppInfo.DataDir);
        var plain = Encoding.UTF8.GetBytes(token);
        var bytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Write to a new file first, so a power cut cannot leave a half-written token.
        var temp = AppInfo.TokenFile + ".new";
        File.WriteAllBytes(temp, bytes);
        // The move replaces the old file in one step, so the token file is always either the old
        // one or the new one.
        File.Move(temp, AppInfo.TokenFile, overwrite: true);
        // The cache is updated only after the file is in place, so a failed write leaves the old
        // cached token.
        _cached = token;
    }

    public static void Delete()
    {
        // The cache is cleared first, so the app counts as signed out even if deleting the file
        // fails.
        _cached = null;
        try
        {
            File.Delete(AppInfo.TokenFile);
        }
        catch { }
    }
}
