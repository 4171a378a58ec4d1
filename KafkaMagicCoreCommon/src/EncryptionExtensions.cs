/*
 * Serializes objects to JSON and encrypts strings with AES under a caller-supplied key, producing
 * Base64 text with the IV stored ahead of the ciphertext. Serialize runs JSON then Encrypt, and
 * Deserialize runs Decrypt then JSON, so the two are inverses when given the same key. A null or
 * empty key turns both Encrypt and Decrypt into pass-throughs, so the same calls also handle plain
 * JSON.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KafkaMagic.Core.Common
{
    public static class EncryptionExtensions
    {
        /// <summary>
        /// Any failure, whether bad Base64, a wrong key, a padding error or invalid JSON, is caught
        /// and yields default(T) rather than an exception.
        /// </summary>
        public static T Deserialize<T>(this string text, byte[] aesKey)
        {
            if (text == null) return default(T);
            try
            {
                return JsonConvert.DeserializeObject<T>(text.Decrypt(aesKey));
            }
            catch { return default(T); }
        }
        public static string Serialize(this object obj, byte[] aesKey)
        {
            return JsonConvert.SerializeObject(obj, Formatting.None).Encrypt(aesKey);
        }

        public static string Encrypt(this string text, byte[] aesKey)
        {
            // The key check comes before the null-text check, so a missing key returns the text
            // unchanged, including null.
            if (aesKey == null || !aesKey.Any()) return text;
            if (text == null) return null;
            var inputBuffer = Encoding.UTF8.GetBytes(text);
            using (var aes = Aes.Create())
            {
                // Setting Key throws unless its length is a valid AES size of 16, 24 or 32 bytes;
                // Aes.Create has already generated a random IV, so each call gives different
                // output for the same text.
                aes.Key = aesKey;
                using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                using (var outputStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(outputStream, encryptor, CryptoStreamMode.Write))
                    using (var inputStream = new MemoryStream(inputBuffer))
                    {
                        // The inner using ends here so the CryptoStream flushes its final padded
                        // block before ToArray runs; ToArray still works after the MemoryStream is
                        // closed.
                        inputStream.CopyTo(cryptoStream);
                    }

                    var resultBuffer = outputStream.ToArray();

                    // Layout is IV followed by ciphertext; for example 5 UTF-8 bytes pad to one
                    // 16-byte block, plus a 16-byte IV gives 32 bytes, which is 44 Base64
                    // characters.
                    var resultBufferWithIV = new byte[aes.IV.Length + resultBuffer.Length];
                    Array.ConstrainedCopy(aes.IV, 0, resultBufferWithIV, 0, aes.IV.Length);
                    Array.ConstrainedCopy(resultBuffer, 0, resultBufferWithIV, aes.IV.Length, resultBuffer.Length);

                    return Convert.ToBase64String(resultBufferWithIV);
                }
            }
        }

        public static string Decrypt(this string encryptedText, byte[] aesKey)
        {
            if (aesKey == null || !aesKey.Any()) return encryptedText;
            if (encryptedText == null) return null;
            // Throws FormatException on text that is not Base64.
            var inputBuffer = Convert.FromBase64String(encryptedText);

            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                var iv = new byte[aes.IV.Length];
                // The IV length comes from the fresh Aes instance, matching what Encrypt
                // prepended; input shorter than the IV gives a negative length here and throws.
                var cipherBuffer = new byte[inputBuffer.Length - iv.Length];

                Array.ConstrainedCopy(inputBuffer, 0, iv, 0, iv.Length);
                Array.ConstrainedCopy(inputBuffer, iv.Length, cipherBuffer, 0, cipherBuffer.Length);

                aes.IV = iv;

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (var outputStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(outputStream, decryptor, CryptoStreamMode.Write))
                    using (var inputStream = new MemoryStream(cipherBuffer))
                    {
                        inputStream.CopyTo(cryptoStream);
                    }

                    return Encoding.UTF8.GetString(outputStream.ToArray());
                }
            }
        }
    }
}
