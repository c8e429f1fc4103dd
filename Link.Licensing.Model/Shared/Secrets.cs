/*
 * Derives the hex secret that LicenseInfo.Validate compares with its stored Secret. It takes SHA-1
 * of the UTF-8 concatenation of license number, application GUID, hardware ID and a built-in
 * constant. The result is printed as 40 uppercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Link.Licensing.Model.Shared
{
    public static class Secrets
    {
        private const string Secret = "YOUR_SHARED_SECRET_HERE";

        public static string CalculateSecret(string? licenseNumber, Guid applicationId, string hardwareId)
        {
            // A null licenseNumber becomes empty text in this concatenation.
            var toEncode = $"{licenseNumber}{applicationId}{hardwareId}{Secret}";
            SHA1 sha1 = SHA1.Create();
            byte[] asBytes = Encoding.UTF8.GetBytes(toEncode);

            return BitConverter.ToString(sha1.ComputeHash(asBytes)).Replace("-", "");
        }
    }
}
