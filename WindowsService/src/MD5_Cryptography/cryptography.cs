/*
 * Turns a string into Base64 ciphertext and back with Rijndael in CBC mode, using a 32-byte key
 * derived on each call from a fixed passphrase and salt, and a fixed initialization vector.
 * Encrypt and Decrypt must agree on passphrase, salt, hash name, iteration count and IV. The mail
 * sender decrypts its stored password with Decrypt, so that stored value must be Encrypt's output.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace MD5_Cryptography
{
    class cryptography
    {

        public static string Encrypt(string plainText)
        {

            var initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            var saltValueBytes = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");


            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            var keyEngine = new PasswordDeriveBytes("PASSPHRASE_PLACEHOLDER", saltValueBytes, "SHA1", 2);

            // 32 bytes gives a 256-bit key; the IV matches the default 128-bit block, so it is 16
            // bytes.
            var keyBytes = keyEngine.GetBytes(32);

            var _aesManager = new RijndaelManaged();
            _aesManager.Mode = CipherMode.CBC;

            var encryptor = _aesManager.CreateEncryptor(keyBytes, initVectorBytes);

            var memoryStream = new MemoryStream();

            var cipherStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

            cipherStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // FlushFinalBlock writes the last padded block. With the default PKCS7 padding, a
            // 5-byte input becomes 16 bytes (24 Base64 characters) and a 16-byte input becomes 32.
            cipherStream.FlushFinalBlock();

            var cipherTextBytes = memoryStream.ToArray();

            memoryStream.Close();
            cipherStream.Close();

            var cipherText = Convert.ToBase64String(cipherTextBytes);

            return cipherText;
        }

        public static string Decrypt(string cipherText)
        {

            var initVectorBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            var saltValueBytes = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
            var cipherTextBytes = Convert.FromBase64String(cipherText);

            var keyEngine = new PasswordDeriveBytes("PASSPHRASE_PLACEHOLDER", saltValueBytes, "SHA1", 2);

            var keyBytes = keyEngine.GetBytes(32);

            var _aesManager = new RijndaelManaged();

            _aesManager.Mode = CipherMode.CBC;

            var decryptor = _aesManager.CreateDecryptor(keyBytes, initVectorBytes);

            var memoryStream = new MemoryStream(cipherTextBytes);

            var cryptStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // Padded ciphertext is never shorter than its plaintext, so its length is a big enough
            // buffer; decryptedByteCount later trims the unused tail.
            var plainTextBytes = new byte[cipherTextBytes.Length];

            var decryptedByteCount = cryptStream.Read(plainTextBytes, 0, plainTextBytes.Length);

            memoryStream.Close();
            cryptStream.Close();

            var plainText = Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);

            return plainText;
        }

    }
}
