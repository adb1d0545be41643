namespace Solralia
{
    /// <summary>Decrypts the keys, secrets and tokens that the products keep in CRM, with EncryptDecryptHandler's cipher.</summary>
    public class Decryption
    {
        public string decryptKey(string encryptedValue)
        {
            return new Drasavan.EncryptDecryptHandler().Decrypt(encryptedValue);
        }
    }

    /// <summary>Encrypts the secrets and tokens that the products keep in CRM, with EncryptDecryptHandler's cipher.</summary>
    public class Encryption
    {
        public string EncryptKey(string value)
        {
            return new Drasavan.EncryptDecryptHandler().Encrypt(value);
        }
    }
}
