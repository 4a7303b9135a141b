/*
 * Encrypts string properties into Base64 text during serialization and decrypts them on reading,
 * using AES with a key derived from a passphrase. Each written value carries its own IV ahead of
 * the ciphertext, and reading splits that IV back off. Empty strings become JSON null, and any
 * failure while reading yields an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Melmebex.Core.Helpers.JsonConverters
{
    public class EncryptingJsonConverter : JsonConverter
    {
        private readonly byte[] _key;

        public EncryptingJsonConverter(string encryptionKey)
        {
            if (encryptionKey == null) throw new ArgumentNullException("encryptionKey");
            using (var sha = new SHA256Managed())
            {
                // SHA-256 turns a passphrase of any length into 32 bytes, which gives AES a
                // 256-bit key.
                _key = sha.ComputeHash(Encoding.UTF8.GetBytes(encryptionKey));
            }
        }

        
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var stringValue = (string) value;
            if (string.IsNullOrEmpty(stringValue))
            {
                writer.WriteNull();
                return;
            }

            var data = Encoding.UTF8.GetBytes(stringValue);

            using (var plainMs = new MemoryStream(data, false))
            using (var encryptedMs = new MemoryStream())
            using (var aes = new AesManaged { Key = _key })
            {
                // A new AesManaged instance has a freshly generated IV, so encrypting the same
                // text twice gives different output.
                var iv = aes.IV;
                ICryptoTransform encryptor = aes.CreateEncryptor(_key, iv);
                // The 16-byte IV is stored in front of the ciphertext because ReadJson needs it to
                // decrypt.
                encryptedMs.Write(iv, 0, iv.Length);
                encryptedMs.Flush();
                // Disposing the CryptoStream writes the final padded block, which is why ToArray
                // is called only after this block; MemoryStream.ToArray still works after the
                // stream is closed. For example, a 5-character ASCII string pads to 16 bytes, plus
                // a 16-byte IV makes 32 bytes, and that is 44 Base64 characters.
                using (var cryptoStream = new CryptoStream(encryptedMs, encryptor, CryptoStreamMode.Write))
                {
                    plainMs.CopyTo(cryptoStream);
                }
                writer.WriteValue(Convert.ToBase64String(encryptedMs.ToArray()));
            }
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            var value = reader.Value as string;
            // Null or empty input is returned as it was read, without decryption.
            if (string.IsNullOrEmpty(value)) return reader.Value;

            try
            {
                byte[] b = Convert.FromBase64String(value);
                using (var encryptedMs = new MemoryStream(b, false))
                using (var decryptedMs = new MemoryStream())
                using (var aes = new AesManaged {Key = _key})
                {
                    var iv = new byte[16];
                    int r = encryptedMs.Read(iv, 0, 16);
                    // Fewer than 16 bytes cannot hold the IV, so the value is rejected and the
                    // catch returns an empty string.
                    if (r < 16) throw new CryptographicException("Unable to read IV");
                    ICryptoTransform decryptor = aes.CreateDecryptor(_key, iv);
                    using (var cryptoStream = new CryptoStream(encryptedMs, decryptor, CryptoStreamMode.Read))
                    {
                        cryptoStream.CopyTo(decryptedMs);
                    }

                    var stringResult = Encoding.UTF8.GetString(decryptedMs.ToArray());
                    return stringResult;
                }
            }
            catch
            {
                // Bad Base64, a wrong key or broken padding all end here as an empty string.
                return string.Empty;
            }
        }

        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof (string);
        }
    }
}
