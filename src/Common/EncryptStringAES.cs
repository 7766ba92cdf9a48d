namespace MUC.Common {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    internal static class EncryptStringAES {
        // The cipher text is salt, IV and AES data, each text with its own random salt and IV
        private const int EncryptStringAES_SaltSize = 16;
        private const int EncryptStringAES_IVSize = 16;
        private const int EncryptStringAES_Iterations = 100000;

        // The AES key of a text: PBKDF2 over the key's UTF-8 bytes and the text's salt
        private static byte[] DeriveKey(string key, byte[] salt) {
            return new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(key), salt, EncryptStringAES_Iterations, HashAlgorithmName.SHA256).GetBytes(32);
        }

        internal static string EncryptString(string text, string key) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key)) {
                return null;
            }

            byte[] salt = new byte[EncryptStringAES_SaltSize];
            byte[] iv = new byte[EncryptStringAES_IVSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            byte[] actualKey = DeriveKey(key, salt);

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.FeedbackSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = iv;
            aes.Key = actualKey;

            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            byte[] cipherBytes = null;
            using (MemoryStream memoryStream = new MemoryStream()) {
                CryptoStream cryptoStream = null;
                try {
                    memoryStream.Write(salt, 0, salt.Length);
                    memoryStream.Write(iv, 0, iv.Length);
                    cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
                    cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    cipherBytes = memoryStream.ToArray();
                } 
#if DEBUG
                catch (Exception ex) {
                    Debug.WriteLine($"EncryptStringAES - Exception:{ex.Message}");
#else
                catch (Exception) {
#endif
                    cryptoStream = null;
                } finally {
                    memoryStream.Close();
                    if (cryptoStream != null) {
                        cryptoStream.Close();
                        cryptoStream = null;
                    }
                }
            }

            string base64CipherText = null;
            if (cipherBytes != null) {
                base64CipherText = Convert.ToBase64String(cipherBytes);
            }

            return base64CipherText;
        }

        internal static string DecryptString(string base64CipherText, string key) {
            if (string.IsNullOrEmpty(base64CipherText) || string.IsNullOrEmpty(key)) {
                return null;
            }

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.FeedbackSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            byte[] plainBytes = null;
            byte[] cipherBytes = Convert.FromBase64String(base64CipherText);
            using (MemoryStream memoryStream = new MemoryStream()) {
                CryptoStream cryptoStream = null;
                try {
                    int dataStart = EncryptStringAES_SaltSize + EncryptStringAES_IVSize;
                    byte[] salt = new byte[EncryptStringAES_SaltSize];
                    byte[] iv = new byte[EncryptStringAES_IVSize];
                    Array.Copy(cipherBytes, salt, salt.Length);
                    Array.Copy(cipherBytes, salt.Length, iv, 0, iv.Length);
                    aes.IV = iv;
                    aes.Key = DeriveKey(key, salt);
                    cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write);
                    cryptoStream.Write(cipherBytes, dataStart, cipherBytes.Length - dataStart);
                    cryptoStream.FlushFinalBlock();
                    plainBytes = memoryStream.ToArray();
                } 
#if DEBUG
                catch (Exception ex) {
                    Debug.WriteLine($"EncryptStringAES - Exception:{ex.Message}");
#else
                catch (Exception) {
#endif
                    cryptoStream = null;
                } finally {
                    memoryStream.Close();
                    if (cryptoStream != null) {
                        cryptoStream.Close();
                        cryptoStream = null;
                    }
                }
            }

            string text = null;
            if (plainBytes != null) {
                text = System.Text.Encoding.UTF8.GetString(plainBytes);
            }
            return text;
        }
    }
}
