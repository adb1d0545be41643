/*
 * Turns strings into Base64 AES ciphertext and back again. Encrypt and Decrypt each derive the
 * same key and IV from a fixed password and salt using Rfc2898DeriveBytes. Text encrypted by one
 * method therefore decrypts with the other only while both methods keep identical strings. Neither
 * method keeps state between calls. Each returns an empty string when its input is empty or when
 * any step throws.
 */
using System;
using System.Linq;
using System.Text;

namespace Solralia.Drasavan
{
    class EncryptDecryptHandler
    {
        /// <summary>
        /// Returns the Base64 text of the ciphertext of EncryptValue's UTF-8 bytes. With
        /// AesManaged's default CBC mode and PKCS7 padding, the output grows to the next whole
        /// 16-byte block, always adding at least one byte. For example, "5" (1 byte) becomes 16
        /// cipher bytes, which is 24 Base64 characters.
        /// </summary>
        public string Encrypt(string EncryptValue)
        {
            string EncSaltKey = string.Empty;
            string InitVectorKey = string.Empty;
            string value = string.Empty;
            string EncryptReturnValue = string.Empty;

            //it will convert the returned string value of encryption to base64 string as original value is in encrypted bytes and we are uisng base64 string for storing password
            try
            {
                EncSaltKey = "ENCRYPTION_SALT_PLACEHOLDER";
                InitVectorKey = "ENCRYPTION_PASSWORD_PLACEHOLDER";
                value = EncryptValue; // your text to be stored     
                var saltKeyBytes = Encoding.UTF8.GetBytes(EncSaltKey);
                // A null EncryptValue throws here and the catch handles it, so it gives the same
                // empty result as an empty input.
                if (EncryptValue.Length > 0)
                {
                    var value1 = Encoding.UTF8.GetBytes(value);
                    System.Security.Cryptography.AesManaged aesManaged = new System.Security.Cryptography.AesManaged();
                    System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(InitVectorKey, saltKeyBytes);
                    // AesManaged allows only a 128-bit block and keys up to 256 bits, so these
                    // lines pick a 16-byte IV and a 32-byte key.
                    aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
                    aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
                    // Successive GetBytes calls continue one derived stream: the key takes the
                    // first 32 bytes and the IV the next 16. Decrypt makes the same calls in the
                    // same order, and it must keep doing so to get the same pair.
                    aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
                    aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
                    System.Security.Cryptography.ICryptoTransform encryptor = aesManaged.CreateEncryptor();
                    System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                    System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                    cryptoStream.Write(value1, 0, value1.Length);
                    cryptoStream.Flush();
                    // Closing the CryptoStream writes the final padded block into memoryStream.
                    // ToArray still works on the closed MemoryStream.
                    cryptoStream.Close();
                    byte[] cipherTextBytes = memoryStream.ToArray();
                    EncryptReturnValue = Convert.ToBase64String(cipherTextBytes);
                }
            }
            catch (Exception)
            {

            }
            finally
            {

            }
            return EncryptReturnValue;
        }

        /// <summary>
        /// Reverses Encrypt by Base64-decoding the input, decrypting it with the same derived key
        /// and IV, and reading the plaintext as UTF-8. Input that is not Base64, or that is not a
        /// whole number of 16-byte blocks, throws inside the try, and the method then returns an
        /// empty string.
        /// </summary>
        public string Decrypt(string DecryptValue)
        {
            string value = string.Empty;
            string EncSaltKey = string.Empty;
            string InitVectorKey = string.Empty;
            try
            {
                EncSaltKey = "ENCRYPTION_SALT_PLACEHOLDER";
                InitVectorKey = "ENCRYPTION_PASSWORD_PLACEHOLDER";
                var saltKeyBytes = Encoding.UTF8.GetBytes(EncSaltKey);
                if (DecryptValue.Length > 0)
                {
                    byte[] cipherTextBytes = Convert.FromBase64String(DecryptValue);
                    System.Security.Cryptography.AesManaged aesManaged = new System.Security.Cryptography.AesManaged();
                    System.Security.Cryptography.Rfc2898DeriveBytes rfc2898DeriveBytes = new System.Security.Cryptography.Rfc2898DeriveBytes(InitVectorKey, saltKeyBytes);
                    aesManaged.BlockSize = aesManaged.LegalBlockSizes[0].MaxSize;
                    aesManaged.KeySize = aesManaged.LegalKeySizes[0].MaxSize;
                    aesManaged.Key = rfc2898DeriveBytes.GetBytes(aesManaged.KeySize / 8);
                    aesManaged.IV = rfc2898DeriveBytes.GetBytes(aesManaged.BlockSize / 8);
                    System.Security.Cryptography.ICryptoTransform decryptor = aesManaged.CreateDecryptor();

                    var writer = new System.IO.MemoryStream();
                    // The decryptor runs in Write mode, so the plaintext collects in writer. Close
                    // processes the last block and strips its padding.
                    System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(writer, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
                    cryptoStream.Write(cipherTextBytes, 0, cipherTextBytes.Length);
                    cryptoStream.Flush();
                    cryptoStream.Close();
                    byte[] tmp;
                    tmp = writer.ToArray();
                    string returnValue = Encoding.UTF8.GetString(tmp, 0, tmp.Length);
                    value = returnValue;

                }
            }
            catch (Exception)
            {

            }
            return value;
        }
    }
}
