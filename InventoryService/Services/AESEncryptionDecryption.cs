using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace InventoryService.Services;

public static class AESEncryptionDecryption
{
    /// <summary>
    /// Encrypts plain text using AES-128 in ECB mode with PKCS7 padding.
    /// The key is the SHA-1 hash of the provided key string truncated to 16 bytes.
    /// Returns a Base64-encoded string.
    /// </summary>
    public static string Encrypt(string plainText, string key)
    {
        // Null or empty text returns an empty string before the key is read, so the key is never
        // hashed for it.
        if (string.IsNullOrEmpty(plainText)) return "";

        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        using (SHA1 sha = SHA1.Create())
        {
            keyBytes = sha.ComputeHash(keyBytes);
        }
        byte[] aesKey = new byte[16];
        // SHA-1 yields 20 bytes; the last 4 are dropped to fit the 16-byte AES-128 key.
        Array.Copy(keyBytes, aesKey, 16);

        using Aes aes = Aes.Create();
        aes.Key = aesKey;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.PKCS7;
        
        ICryptoTransform encryptor = aes.CreateEncryptor();
        using MemoryStream ms = new MemoryStream();
        // ms.ToArray must run after both streams are disposed, which writes the final padded
        // block.
        using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (StreamWriter sw = new StreamWriter(cs))
        {
            // PKCS7 pads to whole 16-byte blocks: 5 bytes become 16, which is 24 Base64
            // characters.
            sw.Write(plainText);
        }

        return Convert.ToBase64String(ms.ToArray());
    }
}
