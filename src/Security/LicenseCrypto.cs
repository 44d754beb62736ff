using System;
using System.Security.Cryptography;
using System.Text;

namespace Security
{
    internal static class LicenseCrypto
    {
        /// <summary>
        /// SHA-256 über die UTF-8-Bytes, als Hex in Kleinbuchstaben.
        /// </summary>
        internal static string ComputeSha256Hex(string data)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(data ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// HMAC-SHA256 über die UTF-8-Bytes von data mit dem UTF-8-Secret als Schlüssel, Base64.
        /// </summary>
        internal static string ComputeHmacSha256Base64(string data, string secret)
        {
            byte[] key = Encoding.UTF8.GetBytes(secret ?? string.Empty);
            byte[] hash = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data ?? string.Empty));
            return Convert.ToBase64String(hash);
        }
    }
}
