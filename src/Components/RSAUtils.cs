using System.Security.Cryptography;

namespace BluetoothReaderManagementTool.Components
{
    /// <summary>
    /// One persisted RSA key pair a reader, in a machine key container named after the reader.
    /// </summary>
    public static class RSAUtils
    {
        private static CspParameters GetParameters(string name)
        {
            return new CspParameters
            {
                KeyContainerName = name,
                Flags = CspProviderFlags.UseMachineKeyStore
            };
        }

        /// <summary>Opening a named container creates its key pair when there is none.</summary>
        public static void AddKey(string name)
        {
            using (new RSACryptoServiceProvider(GetParameters(name)))
            {
            }
        }

        public static byte[] EncryptMasterKey(string name, byte[] masterKey)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(GetParameters(name)))
            {
                return rsa.Encrypt(masterKey, false);
            }
        }

        public static void DeleteKey(string name)
        {
            CspParameters parameters = GetParameters(name);
            parameters.Flags |= CspProviderFlags.UseExistingKey;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters))
                {
                    // Not persisting the key deletes its container when the provider is cleared.
                    rsa.PersistKeyInCsp = false;
                    rsa.Clear();
                }
            }
            catch (CryptographicException)
            {
                // UseExistingKey throws when there is no such container: nothing to delete.
            }
        }
    }
}
