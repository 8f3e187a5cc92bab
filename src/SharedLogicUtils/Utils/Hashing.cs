/*
 * Hashes text to a fixed-size hex digest: SHA-256 gives 32 bytes, so the result is always 64
 * characters long.
 */
using System.Security.Cryptography;
using System.Text;

namespace SharedLogicUtils.Utils
{
    public static class Hashing
    {
        // Lower-case hex SHA-256 of the UTF-8 bytes of input.
        public static string GetSHA256(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // A null input hashes like the empty string instead of throwing.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // "x2" pads each byte to two lower-case digits, so 0x0A becomes "0a".
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
