// Stand-in for the maker's utilities library (BelveNex.Utilities.v10.KeyContainer), which cannot be
// had here: checks and deletes RSA key containers in the CSP key store for real.
using System.Security.Cryptography;

namespace BelveNex.Utilities.v10.KeyContainer
{
    public enum ContainerLevel
    {
        User,
        Machine,
        UserContainer = User,
        MachineContainer = Machine
    }

    public static class ContainerManager
    {
        public static bool KeyContainerExists(string name, ContainerLevel level)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            CspParameters cspParams = Parameters(name, level);
            cspParams.Flags |= CspProviderFlags.UseExistingKey;
            try
            {
                using (new RSACryptoServiceProvider(cspParams))
                    return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        public static void DeleteKeyContainer(string name, ContainerLevel level)
        {
            using (var rsa = new RSACryptoServiceProvider(Parameters(name, level)))
            {
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
        }

        private static CspParameters Parameters(string name, ContainerLevel level)
        {
            CspParameters cspParams = new CspParameters(1 /* PROV_RSA_FULL */);
            cspParams.KeyContainerName = name;
            // The plug-in keeps its pair as the signature key, which is part of a container's
            // identity in this key store.
            cspParams.KeyNumber = (int)KeyNumber.Signature;
            if (level == ContainerLevel.Machine)
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            return cspParams;
        }
    }
}
