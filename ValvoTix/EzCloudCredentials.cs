/*
 * Text helpers for values that the player page writes with JavaScript's escape().
 */
using System.Globalization;
using System.Text;

namespace ValvoTix
{
    internal static class EzCloudCredentials
    {
        /// <summary>
        /// Igual que unescape() de JavaScript: %uXXXX y %XX se convierten en su carácter y
        /// cualquier otra secuencia se deja tal cual.
        /// </summary>
        internal static string JsUnescape(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOf('%') < 0)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                int code;
                if (value[i] == '%' && i + 1 < value.Length && value[i + 1] == 'u' && TryHex(value, i + 2, 4, out code))
                {
                    sb.Append((char)code);
                    i += 5;
                }
                else if (value[i] == '%' && TryHex(value, i + 1, 2, out code))
                {
                    sb.Append((char)code);
                    i += 2;
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }

        private static bool TryHex(string value, int start, int length, out int code)
        {
            code = 0;
            return start + length <= value.Length &&
                   int.TryParse(value.Substring(start, length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code);
        }
    }
}
