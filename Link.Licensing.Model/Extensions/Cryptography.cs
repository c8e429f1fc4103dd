/*
 * Extension methods that encrypt a string with AES-128 in CBC mode with PKCS7 padding, and decrypt
 * it back. Each Encrypt call draws a fresh random salt and IV. It derives the key from the
 * passphrase and salt with PBKDF2 over 1000 iterations, then returns Base64 of salt, IV and
 * ciphertext in that order. Decrypt splits that layout apart again, so both methods depend on the
 * same constants and 16-byte slice sizes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Link.Licensing.Model.Extensions
{
    public static class Cryptography
    {
        private const string Passphrase = "YOUR_PASSPHRASE_HERE";
        /// <summary>
        /// KeySizeInBits / 8 = 16 bytes sets the key length, and Decrypt also uses it for the salt
        /// and IV slice lengths.
        /// </summary>
        private const int KeySizeInBits = 128;
        private const int BlockSizeInBits = 128;
        private const int DerivationIterations = 1000;

        public static string Encrypt(this string plainText)
        {
            byte[] salt = Generate128BitsOfRandomEntropy();
            byte[] iv = Generate128BitsOfRandomEntropy();
            byte[] plainTextAsBytes = Encoding.UTF8.GetBytes(plainText);

            using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(Passphrase, salt, DerivationIterations))
            {
                byte[] key = rfc2898DeriveBytes.GetBytes(KeySizeInBits / 8);

                using (var aes = Aes.Create())
                {
                    aes.BlockSize = BlockSizeInBits;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (var iCryptoTransform = aes.CreateEncryptor(key, iv))
                    using (var memoryStream = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(memoryStream, iCryptoTransform, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(plainTextAsBytes, 0, plainTextAsBytes.Length);
                        // FlushFinalBlock writes the last padded block. Reading memoryStream
                        // before this call would miss that block.
                        cryptoStream.FlushFinalBlock();

                        // The output is a 16-byte salt, a 16-byte IV, then the ciphertext. For
                        // example, a 5-byte input pads to one 16-byte block, giving 48 bytes
                        // before Base64.
                        var cipherTextBytes = salt.Concat(iv).ToArray().Concat(memoryStream.ToArray()).ToArray();

                        memoryStream.Close();
                        cryptoStream.Close();

                        return Convert.ToBase64String(cipherTextBytes);
                    }
                }
            }
        }

        public static string Decrypt(this string cipherText)
        {
            // Convert.FromBase64String throws FormatException when the text is not valid Base64.
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            byte[] salt = cipherTextBytes.Take(KeySizeInBits / 8).ToArray();
            byte[] iv = cipherTextBytes.Skip(KeySizeInBits / 8).Take(KeySizeInBits / 8).ToArray();
            // Everything after the first 32 bytes (salt plus IV) is ciphertext.
            byte[] cipherTextAsBytes = cipherTextBytes.Skip((KeySizeInBits / 8) * 2).Take(cipherTextBytes.Length - ((KeySizeInBits / 8) * 2)).ToArray();

            using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(Passphrase, salt, DerivationIterations))
            {
                // Deriving again with the stored salt, the same passphrase and the same iteration
                // count reproduces the key that Encrypt used.
                byte[] key = rfc2898DeriveBytes.GetBytes(KeySizeInBits / 8);

                using (var aes = Aes.Create())
                {
                    aes.BlockSize = BlockSizeInBits;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    using (var iCryptoTransform = aes.CreateDecryptor(key, iv))
                    using (var memoryStream = new MemoryStream(cipherTextAsBytes))
                    using (var cryptoStream = new CryptoStream(memoryStream, iCryptoTransform, CryptoStreamMode.Read))
                    using (var streamReader = new StreamReader(cryptoStream))
                    {
                        // StreamReader decodes the decrypted bytes as UTF-8 by default, which
                        // matches the encoding Encrypt used.
                        return streamReader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Returns 16 bytes from the cryptographic RNG. The same helper supplies both salt and IV,
        /// whose size must match the 16-byte slices that Decrypt reads.
        /// </summary>
        private static byte[] Generate128BitsOfRandomEntropy()
        {
            var randomBytes = new byte[16]; // 16 Bytes will give us 128 bits.
            using (var rngCsp = RandomNumberGenerator.Create())
            {
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
    }
}
