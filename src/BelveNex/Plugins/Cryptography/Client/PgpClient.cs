using System;

namespace BelveNex.Plugins.Cryptography.Client
{
    public static class PgpClient
    {
        public static int initPGPSDK() { throw new NotImplementedException(); }
        public static void shutPGPSDK() { throw new NotImplementedException(); }
        public static int encryptP(string source, string destination, string recipients, string publicRing, string secretRing, int armor, int compress) { throw new NotImplementedException(); }
        public static void encryptC(string source, string destination, string passphrase, int algorithm, int armor, int compress) { throw new NotImplementedException(); }
        public static int decryptP(string source, string destination, string recipient, string passphrase, string publicRing, string secretRing) { throw new NotImplementedException(); }
        public static void decryptC(string source, string destination, string passphrase) { throw new NotImplementedException(); }
        public static string getError() { throw new NotImplementedException(); }
    }
}
