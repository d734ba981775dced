using System;
using BelveNex.Plugins.Cryptography.Actions;

namespace BelveNex.Plugins.Cryptography.Client
{
    public static class ProprietaryClient
    {
        public static void EncryptPassPhrase(string source, string destination, Algo algorithm, string passphrase) { throw new NotImplementedException(); }
        public static void DecryptPassPhrase(string source, string destination, Algo algorithm, string passphrase) { throw new NotImplementedException(); }
        public static void EncryptKey(string source, string destination, string publicKeyFile, string containerName, KeyContainerLevel level) { throw new NotImplementedException(); }
        public static void DecryptKey(string source, string destination, string privateKeyFile, string containerName, KeyContainerLevel level) { throw new NotImplementedException(); }
    }
}
