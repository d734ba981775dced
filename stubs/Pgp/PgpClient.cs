// Stand-in for the PGP toolkit that these calls reach on Windows, which cannot be had here: this
// class keeps the toolkit's calls and does their work through the plug-in's own OpenPgpClient, so
// it is compiled into the plug-in's assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Data;

namespace BelveNex.Plugins.Cryptography.Client
{
    /// <summary>
    /// The PGP toolkit's session: flags are 1 (on) or 0 (off), and a failed call leaves no
    /// destination file and its text in getError.
    /// </summary>
    public static class PgpClient
    {
        private static string lastError = string.Empty;

        /// <summary>Starts a session; non-zero means the engine is there.</summary>
        public static int initPGPSDK()
        {
            lastError = string.Empty;
            return 1;
        }

        public static void shutPGPSDK()
        {
            lastError = string.Empty;
        }

        public static string getError()
        {
            return lastError;
        }

        /// <summary>Encrypts to the comma-separated recipients' keys; returns 0 on failure.</summary>
        public static int encryptP(string source, string destination, string recipients, string publicRing, string secretRing, int armor, int compress)
        {
            EncryptConstruct construct = Encryption(source, destination, armor, compress);
            construct.PublicKeyRing = publicRing;
            construct.SecretKeyRing = secretRing;
            return Call(() =>
            {
                construct.Recipients = recipients.Split(',').Select(r => new LegacyKey { KeyId = r }).ToList();
                new OpenPgpClient().Encrypt(construct);
            });
        }

        /// <summary>Encrypts with the passphrase and the cipher of that OpenPGP number; a failure raises.</summary>
        public static void encryptC(string source, string destination, string passphrase, int algorithm, int armor, int compress)
        {
            EncryptConstruct construct = Encryption(source, destination, armor, compress);
            construct.Passphrase = passphrase;
            construct.SymmetricKeyAlgorithm = (OpenPgpSymmetricAlgorithm)algorithm;
            new OpenPgpClient().Encrypt(construct);
        }

        /// <summary>Decrypts with the recipient's secret key; returns 0 on failure.</summary>
        public static int decryptP(string source, string destination, string recipient, string passphrase, string publicRing, string secretRing)
        {
            DecryptConstruct construct = Decryption(source, destination, passphrase);
            construct.PublicKeyRing = publicRing;
            construct.SecretKeyRing = secretRing;
            construct.Recipients.Add(new LegacyKey { KeyId = recipient, Password = passphrase });
            return Call(() => new OpenPgpClient().Decrypt(construct));
        }

        public static int decryptC(string source, string destination, string passphrase)
        {
            return Call(() => new OpenPgpClient().Decrypt(Decryption(source, destination, passphrase)));
        }

        private static EncryptConstruct Encryption(string source, string destination, int armor, int compress)
        {
            EncryptConstruct construct = new EncryptConstruct();
            construct.Source = source;
            construct.Destination = destination;
            construct.SymmetricKeyAlgorithm = OpenPgpSymmetricAlgorithm.AES256;
            construct.Armor = armor == 1;
            construct.CompressionMode = compress == 1 ? OpenPgpCompressionAlgorithm.Zip : OpenPgpCompressionAlgorithm.Uncompressed;
            construct.UseNewFeatures = true;
            return construct;
        }

        private static DecryptConstruct Decryption(string source, string destination, string passphrase)
        {
            DecryptConstruct construct = new DecryptConstruct();
            construct.Source = source;
            construct.Destination = destination;
            construct.Passphrase = passphrase;
            construct.Recipients = new List<LegacyKey>();
            return construct;
        }

        private static int Call(Action action)
        {
            try
            {
                action();
                return 1;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return 0;
            }
        }
    }
}
