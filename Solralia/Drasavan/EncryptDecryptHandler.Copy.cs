/*
 * Turns text into Base64 AES ciphertext and back, with both directions deriving the same key and
 * IV from fixed in-code strings so that Decrypt reverses Encrypt. Each method builds its own AES
 * and key-derivation objects, so no state is shared between calls. Any exception inside either
 * method is caught, and the method then returns an empty string.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Solralia.Drasavan
{
    class EncryptDecryptHandler
    {
        /// <summary>
        /// Returns the Base64 ciphertext of the UTF-8 bytes of the input. An empty input skips
        /// encryption and returns an empty string, as does a null input, whose Length access throws
        /// inside the try.
        /// </summary>
        public string Encrypt(string EncryptValue)
        {
            string defaultValue = string.Empty;
            string salt = string.Empty;
            string v_PassPhrase = string.Empty;
            string encryptedValue = string.Empty;

            try
            {
                defaultValue = "PASSPHRASE_PLACEHOLDER";
                salt = "PASSPHRASE_PLACEHOLDER";
                v_PassPhrase = EncryptValue;
                var saltBytes = Encoding.UTF8.GetBytes(defaultValue);
                if (EncryptValue.Length > 0)
                {
                    byte[] v_ValueBytes = Encoding.UTF8.GetBytes(v_PassPhrase);

                    AesManaged v_SymmetricKey = new AesManaged();// Creating the instance for AesManaged class.

                    // The second string serves as the password and the UTF-8 bytes of the first as
                    // the salt. Decrypt uses the same pair, so changing either one here without
                    // changing it there breaks round trips.
                    Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(salt, saltBytes);

                    // Setting symmetric key Block size
                    v_SymmetricKey.BlockSize = v_SymmetricKey.LegalBlockSizes[0].MaxSize;

                    // Setting symmetric Key size
                    v_SymmetricKey.KeySize = v_SymmetricKey.LegalKeySizes[0].MaxSize;

                    // Key and IV come from one derived byte stream in this order: 32 bytes for the
                    // 256-bit key, then 16 for the 128-bit block. Decrypt must request them in the
                    // same order to get matching values.
                    v_SymmetricKey.Key = password.GetBytes(v_SymmetricKey.KeySize / 8);
                    v_SymmetricKey.IV = password.GetBytes(v_SymmetricKey.BlockSize / 8);


                    // Creates a symmetric encryptor object.
                    ICryptoTransform Encryptor = v_SymmetricKey.CreateEncryptor();

                    MemoryStream MemStream = new MemoryStream();

                    CryptoStream CryptoStream = new CryptoStream(MemStream, Encryptor, CryptoStreamMode.Write);

                    CryptoStream.Write(v_ValueBytes, 0, v_ValueBytes.Length);

                    // Write the final data from CryptoStream into MemoryStream
                    CryptoStream.Flush();
                    // Close, not Flush, writes the final padded block. With the default PKCS7
                    // padding, a 5-byte input becomes 16 bytes of ciphertext, which encodes to 24
                    // Base64 characters.
                    CryptoStream.Close();
                    byte[] CoverdValueBytes = MemStream.ToArray();
                    encryptedValue = Convert.ToBase64String(CoverdValueBytes);
                }
            }
            catch (Exception)
            {
            }

            return encryptedValue;
        }


        /// <summary>
        /// Returns the UTF-8 text recovered from Base64 ciphertext. It returns an empty string for
        /// empty input, malformed Base64, or data that fails to decrypt or unpad.
        /// </summary>
        public string Decrypt(string DecryptValue)
        {
            string decryptedValue = string.Empty;
            string defaultValue = string.Empty;
            string salt = string.Empty;
            try
            {

                defaultValue = "PASSPHRASE_PLACEHOLDER";
                salt = "PASSPHRASE_PLACEHOLDER";

                var saltBytes = Encoding.UTF8.GetBytes(defaultValue);

                if (DecryptValue.Length > 0)
                {

                    byte[] v_ValueBytes = Convert.FromBase64String(DecryptValue);

                    // Make instance for AesManaged class name as v_SymmetricKey
                    AesManaged v_SymmetricKey = new AesManaged();

                    // Turns a password into a key.
                    Rfc2898DeriveBytes password = new Rfc2898DeriveBytes(salt, saltBytes);

                    // Setting symmetric key Block size
                    v_SymmetricKey.BlockSize = v_SymmetricKey.LegalBlockSizes[0].MaxSize;

                    // Setting symmetric Key size
                    v_SymmetricKey.KeySize = v_SymmetricKey.LegalKeySizes[0].MaxSize;

                    // Uses the same derivation and order as Encrypt, so the key and IV match the
                    // ones it used.
                    v_SymmetricKey.Key = password.GetBytes(v_SymmetricKey.KeySize / 8);
                    v_SymmetricKey.IV = password.GetBytes(v_SymmetricKey.BlockSize / 8);


                    // Creates a symmetric Decryptor object.
                    ICryptoTransform Decryptor = v_SymmetricKey.CreateDecryptor();

                    MemoryStream MemStream = new MemoryStream();

                    CryptoStream CryptoStream = new CryptoStream(MemStream, Decryptor, CryptoStreamMode.Write);

                    CryptoStream.Write(v_ValueBytes, 0, v_ValueBytes.Length);

                    // Write the final data from CryptoStream into MemoryStream
                    CryptoStream.Flush();
                    // Closing processes the last block and strips the padding. Bad padding throws
                    // here and is caught below, leaving the result empty.
                    CryptoStream.Close();

                    byte[] CoverdValueBytes = MemStream.ToArray();

                    // store this decrypt valude to string type decryptedValue varaible declared at top
                    decryptedValue = Encoding.UTF8.GetString(CoverdValueBytes, 0, CoverdValueBytes.Length);
                }
            }
            catch (Exception)
            {
            }
            return decryptedValue;
        }
    }
}
