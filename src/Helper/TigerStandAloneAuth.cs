/*
 * Builds HS256 JSON Web Tokens by hand. The header is a fixed JSON string. The payload holds
 * clientId and, when a digest is given, messageDigest. Both are UTF-8 encoded and
 * base64url-encoded, joined with a dot, and signed with HMAC-SHA256 keyed by the UTF-8 bytes of
 * clientSecret. Sha256Hex returns a 64-character lowercase hex SHA-256 of a body and hashes null
 * as an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace solbeto.Helper
{
    public static class TigerStandAloneAuth
    {
        private const string HeaderJson = "{\"alg\":\"HS256\",\"typ\":\"JWT\"}";

        public static string Sha256Hex(string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string CreateJwt(string clientId, string clientSecret, string messageDigest = null)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new ArgumentException("clientId is required", nameof(clientId));
            if (string.IsNullOrWhiteSpace(clientSecret))
                throw new ArgumentException("clientSecret is required", nameof(clientSecret));

            // A blank or whitespace-only digest leaves the messageDigest field out entirely rather
            // than writing it empty.
            var payloadJson = string.IsNullOrWhiteSpace(messageDigest)
                ? "{\"clientId\":\"" + JsonEscape(clientId) + "\"}"
                : "{\"clientId\":\"" + JsonEscape(clientId) + "\",\"messageDigest\":\"" + JsonEscape(messageDigest) + "\"}";

            var encodedHeader = Base64Url(Encoding.UTF8.GetBytes(HeaderJson));
            var encodedPayload = Base64Url(Encoding.UTF8.GetBytes(payloadJson));
            var unsigned = encodedHeader + "." + encodedPayload;

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(clientSecret)))
            {
                var sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(unsigned));
                return unsigned + "." + Base64Url(sig);
            }
        }

        private static string JsonEscape(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; every other character is copied unchanged.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Base64Url(byte[] bytes)
        {
            // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' are
            // dropped, so "ab+/==" becomes "ab-_".
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
