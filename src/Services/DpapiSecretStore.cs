using System;
using System.Security.Cryptography;
using System.Text;

namespace dorvonix.Services;

/// <summary>
/// Protects settings secrets at rest with Windows DPAPI for the current user. Protected text is
/// "dpapi:" plus base64. Unprotect passes plain (legacy) text through unchanged, and a secret
/// that cannot be decrypted (another user or machine) comes back empty. Away from Windows there
/// is no DPAPI, so text is stored as it is.
/// </summary>
public static class DpapiSecretStore
{
    private const string Prefix = "dpapi:";

    public static bool IsProtected(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string Protect(string? value)
    {
        if (string.IsNullOrEmpty(value) || IsProtected(value) || !OperatingSystem.IsWindows())
            return value ?? "";
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    public static string Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value) || !IsProtected(value))
            return value ?? "";
        if (!OperatingSystem.IsWindows())
            return "";
        try
        {
            var cipher = Convert.FromBase64String(value[Prefix.Length..]);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            App.Log("SECRET UNPROTECT", ex);
            return "";
        }
    }
}
