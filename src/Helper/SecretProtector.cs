/*
 * Encrypts stored secrets with Windows DPAPI in machine scope plus fixed extra entropy, and marks
 * each result with a text prefix so encrypted values can be told apart from plain ones. Protect
 * returns an already prefixed value unchanged, and Unprotect returns an unprefixed value as it is.
 * Blank input gives an empty string both ways. A failed encryption returns the plain text; a
 * failed decryption returns an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace solbeto.Helper
{
    public static class SecretProtector
    {
        private const string Prefix = "enc:v1:";

        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OBLAREX.local.secret.v1");

        public static bool IsProtected(string value)
        {
            return !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static string Protect(string plainText)
        {
            if (string.IsNullOrWhiteSpace(plainText)) return "";
            if (IsProtected(plainText)) return plainText;

            try
            {
                var plainBytes = Encoding.UTF8.GetBytes(plainText);
                // Machine scope means any account on this machine can decrypt the value, but a
                // value written on another machine fails in Unprotect.
                var protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.LocalMachine);
                return Prefix + Convert.ToBase64String(protectedBytes);
            }
            catch (Exception ex)
            {
                try { Serilog.Log.Error(ex, "[SecretProtector] Encrypt failed - storing the value unencrypted"); } catch { }
                return plainText;
            }
        }

        public static string Unprotect(string storedValue)
        {
            if (string.IsNullOrWhiteSpace(storedValue)) return "";
            if (!IsProtected(storedValue)) return storedValue;

            try
            {
                // Only the text after the prefix is Base64; a malformed payload throws here and
                // ends in the empty-string fallback.
                var cipherBytes = Convert.FromBase64String(storedValue.Substring(Prefix.Length));
                var plainBytes = ProtectedData.Unprotect(cipherBytes, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception ex)
            {
                try { Serilog.Log.Warning(ex, "[SecretProtector] Decrypt failed - the value was written on another machine or is corrupt"); } catch { }
                return "";
            }
        }
    }
}
