/*
 * Encrypts and decrypts strings with Windows DPAPI under the current user scope, storing
 * ciphertext as Base64, so only the same Windows user can read it back.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ParkingCapture;

public static class Secrets
{
    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        try { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser)); }
        catch { return ""; }
    }
    public static string Unprotect(string enc)
    {
        if (string.IsNullOrEmpty(enc)) return "";
        // Empty input and any failure both yield an empty string, so callers cannot tell a failure
        // from an empty value.
        try { byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser); return Encoding.UTF8.GetString(b); }
        catch { return ""; }
    }
}
