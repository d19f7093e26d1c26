/*
 * Hashes text with MD5 and writes the 16-byte digest as 32 lower-case hex digits.
 */
using System.Text;

namespace CrewConnection.Extra
{
    public static class MD5
    {
        /// <summary>Lower-case hex MD5 of the text's UTF-8 bytes.</summary>
        public static string GetMd5String(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Non-ASCII characters are hashed by their multi-byte UTF-8 encoding.
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var builder = new StringBuilder();
                // "x2" pads each byte to two digits, so 10 becomes "0a".
                foreach (var b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
