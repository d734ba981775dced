using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;

namespace BelveNex.Plugins.Cryptography.Client
{
    /// <summary>
    /// The proprietary formats: a header, then the data (CBC, PKCS7). Passphrase header: the Algo
    /// value (1 byte), the salt (16) and check bytes (8) that PBKDF2 (SHA-256, 10000 rounds)
    /// derives after key and IV. Key header: the AES-256 session key wrapped by RSA with OAEP (as
    /// long as the key), then the IV (16).
    /// </summary>
    public static class ProprietaryClient
    {
        /// <summary>Encrypts with the cipher keyed from the passphrase and a random salt.</summary>
        public static void EncryptPassPhrase(string source, string destination, Algo algorithm, string passphrase)
        {
            byte[] header = new byte[25];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(header);
            header[0] = (byte)algorithm;
            SymmetricAlgorithm cipher = SymmetricAlgorithm.Create(algorithm.ToString());
            Derive(cipher, passphrase, header).CopyTo(header, 17);
            Process(source, destination, header, h => cipher);
        }

        /// <summary>Decrypts with the passphrase; a wrong one throws before any output is written.</summary>
        public static void DecryptPassPhrase(string source, string destination, Algo algorithm, string passphrase)
        {
            Process(source, destination, new byte[25], header =>
            {
                SymmetricAlgorithm cipher = SymmetricAlgorithm.Create(algorithm.ToString());
                bool sameCipher = header[0] == (byte)algorithm;
                if (!sameCipher || !Derive(cipher, passphrase, header).SequenceEqual(header.Skip(17)))
                    throw new CryptographicException(sameCipher ? "The passphrase is wrong." : "The file was not encrypted with " + algorithm + ".");
                return cipher;
            }, true);
        }

        /// <summary>Encrypts with a random AES-256 key, wrapped with the container's or key file's RSA key.</summary>
        public static void EncryptKey(string source, string destination, string publicKeyFile, string containerName, KeyContainerLevel level)
        {
            using (RSACryptoServiceProvider rsa = OpenKey(publicKeyFile, containerName, level))
            {
                Aes aes = Aes.Create();
                Process(source, destination, rsa.Encrypt(aes.Key, true).Concat(aes.IV).ToArray(), h => aes);
            }
        }

        /// <summary>Decrypts with the private key; a wrong key throws before any output is written.</summary>
        public static void DecryptKey(string source, string destination, string privateKeyFile, string containerName, KeyContainerLevel level)
        {
            using (RSACryptoServiceProvider rsa = OpenKey(privateKeyFile, containerName, level))
            {
                int wrapped = rsa.KeySize / 8;
                Process(source, destination, new byte[wrapped + 16], header =>
                {
                    Aes aes = Aes.Create();
                    try
                    {
                        aes.Key = rsa.Decrypt(header.Take(wrapped).ToArray(), true);
                    }
                    catch (CryptographicException)
                    {
                        throw new CryptographicException("The file was not encrypted to this key, or the key has no private part.");
                    }
                    aes.IV = header.Skip(wrapped).ToArray();
                    return aes;
                }, true);
            }
        }

        /// <summary>Keys the cipher from the passphrase and the header's salt; returns the check bytes.</summary>
        private static byte[] Derive(SymmetricAlgorithm cipher, string passphrase, byte[] header)
        {
            using (var kdf = new Rfc2898DeriveBytes(passphrase, header.Skip(1).Take(16).ToArray(), 10000, HashAlgorithmName.SHA256))
            {
                cipher.Key = kdf.GetBytes(cipher.KeySize / 8);
                cipher.IV = kdf.GetBytes(cipher.BlockSize / 8);
                return kdf.GetBytes(8);
            }
        }

        /// <summary>The named container's existing key if a name is given, else the XML key file's.</summary>
        private static RSACryptoServiceProvider OpenKey(string keyFile, string containerName, KeyContainerLevel level)
        {
            if (string.IsNullOrEmpty(containerName))
            {
                var rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(File.ReadAllText(keyFile));
                return rsa;
            }
            // As CreateRuntime makes it, but UseExistingKey: a missing container throws.
            CspParameters cspParams = new CspParameters(1 /* PROV_RSA_FULL */);
            cspParams.Flags = CspProviderFlags.UseExistingKey | (level == KeyContainerLevel.Machine ? CspProviderFlags.UseMachineKeyStore : 0);
            cspParams.KeyContainerName = containerName;
            cspParams.KeyNumber = (int)KeyNumber.Signature;
            return new RSACryptoServiceProvider(cspParams);
        }

        /// <summary>
        /// Encrypting writes the header, then the data. Decrypting reads the header into the array
        /// given and has cipher check it. The destination is made only then, and deleted on failure if
        /// this call made it.
        /// </summary>
        private static void Process(string source, string destination, byte[] header, Func<byte[], SymmetricAlgorithm> cipher, bool decrypt = false)
        {
            using (FileStream input = File.OpenRead(source))
            {
                if (decrypt && input.Read(header, 0, header.Length) != header.Length)
                    throw new CryptographicException("The file is too short to be in this format.");
                using (SymmetricAlgorithm algorithm = cipher(header))
                using (ICryptoTransform transform = decrypt ? algorithm.CreateDecryptor() : algorithm.CreateEncryptor())
                {
                    bool created = false;
                    try
                    {
                        // Opened, then emptied: File.Create empties a file in use (the source) before it fails on Mono.
                        using (FileStream output = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.Write))
                        using (var crypto = new CryptoStream(output, transform, CryptoStreamMode.Write))
                        {
                            created = true;
                            output.SetLength(0);
                            if (!decrypt)
                                output.Write(header, 0, header.Length);
                            input.CopyTo(crypto);
                            crypto.FlushFinalBlock();
                        }
                    }
                    catch
                    {
                        if (created)
                            File.Delete(destination);
                        throw;
                    }
                }
            }
        }
    }
}
