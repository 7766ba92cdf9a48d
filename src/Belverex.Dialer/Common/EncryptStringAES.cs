namespace MUC.Common {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    internal static class EncryptStringAES {
        private static readonly byte[] EncryptStringAES_IV = new byte[] { 0xAA, 0xAA, 0x0C, 0x07, 0xAD, 0xA7, 0xD7, 0xA4, 0xEB, 0x90, 0x77, 0xD5, 0x04, 0x31, 0x11, 0x9B };

        internal static string EncryptString(string text, string key) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(key)) {
                return null;
            }

            SHA512Managed digestProvider = new SHA512Managed();
            byte[] keyBytesHash = digestProvider.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] actualKey = new byte[32];
            Array.Copy(keyBytesHash, actualKey, 32);

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.FeedbackSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = EncryptStringAES_IV;
            aes.Key = actualKey;

            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            byte[] cipherBytes = null;
            using (MemoryStream memoryStream = new MemoryStream()) {
                CryptoStream cryptoStream = null;
                try {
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

            SHA512Managed digestProvider = new SHA512Managed();
            byte[] keyBytesHash = digestProvider.ComputeHash(Encoding.ASCII.GetBytes(key));
            byte[] actualKey = new byte[32];
            Array.Copy(keyBytesHash, actualKey, 32);

            AesManaged aes = new AesManaged();
            aes.KeySize = 256;
            aes.FeedbackSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.IV = EncryptStringAES_IV;
            aes.Key = actualKey;

            byte[] plainBytes = null;
            byte[] cipherBytes = null;
            cipherBytes = Convert.FromBase64String(base64CipherText);
            using (MemoryStream memoryStream = new MemoryStream()) {
                CryptoStream cryptoStream = null;
                try {
                    cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Write);
                    cryptoStream.Write(cipherBytes, 0, cipherBytes.Length);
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
