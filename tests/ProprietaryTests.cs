/*
 * Checks that files encrypted with the proprietary passphrase and key formats decrypt back to
 * their original text when run through the plugin host. The Encrypt and Decrypt helpers share the
 * three-file Names set. Encrypt writes fresh files, runs the encrypt step with ".enc" appended and
 * returns its output folder, which Decrypt reads and compares. The passphrase tests cover every
 * Algo value. The key tests create a key container, export key files, mix file keys with container
 * keys, and delete the container in a finally block. The failure tests check the error code,
 * message or log line, and that no output files were written.
 */
using System;
using System.IO;
using System.Linq;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Runtime;
using BelveNex.Plugins.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>The proprietary passphrase and key formats, through the encrypt and decrypt steps.</summary>
    public class ProprietaryTests
    {
        /// <summary>
        /// Steps.WithFiles fills each file with "content of " plus its name, which is the text
        /// Decrypt expects back.
        /// </summary>
        private static readonly string[] Names = { "a.txt", "b.txt", "c.txt" };

        /// <summary>Encrypts the files of a new folder to another one, which it returns.</summary>
        private static string Encrypt(EncryptBinder binder)
        {
            string output = Steps.NewFolder();
            binder.RSource = Steps.WithFiles(Names) + "/*.txt";
            binder.RDestination = output + "/*.*";
            binder.AppendExtension = ".enc";
            binder.ResultDataset = "result";
            var rows = Steps.Run(binder).Datasets["result"].Rows;
            // Result column 3 is read as the success flag and column 1 as the output path, so
            // every file must succeed and its output must exist.
            Assert.Equal(Names.Length, rows.Count(r => (bool)r[3] && File.Exists((string)r[1])));
            // The listing is sorted because Directory.GetFiles gives no order; the folder must
            // hold exactly the three names with ".enc" added.
            Assert.Equal(Names.Select(n => n + ".enc"), Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(n => n));
            // The plaintext marker must be gone, so the output is not just a copy of the input.
            Assert.DoesNotContain("content of", File.ReadAllText(Path.Combine(output, "a.txt.enc")));
            return output;
        }

        /// <summary>Decrypts the ".enc" files; on this path ".enc" is stripped and then appended again.</summary>
        private static void Decrypt(string encrypted, DecryptBinder binder)
        {
            string output = Steps.NewFolder();
            binder.RSource = encrypted + "/*.enc";
            binder.RDestination = output + "/*.*";
            binder.RemoveExtension = ".enc";
            binder.ResultDataset = "result";
            var rows = Steps.Run(binder).Datasets["result"].Rows;
            // Only success flags are counted here; the content check below proves the files are
            // correct.
            Assert.Equal(Names.Length, rows.Count(r => (bool)r[3]));
            Assert.Equal(Names.Length, Directory.GetFiles(output).Length);
            foreach (string name in Names)
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(output, name + ".enc")));
        }

        [Fact]
        public void PassPhraseRoundTrip()
        {
            // Each Algo value gets its own passphrase, e.g. "pass " plus the value's name. The
            // encrypt type ProprietaryPassPhrase pairs with the decrypt type Proprietary.
            foreach (Algo algo in Enum.GetValues(typeof(Algo)))
            {
                string encrypted = Encrypt(new EncryptBinder { EncryptionType = LegacyEncryptType.ProprietaryPassPhrase, SymmetricAlgorithm = algo, Passphrase = "pass " + algo });
                Decrypt(encrypted, new DecryptBinder { EncryptionType = LegacyEncryptType.Proprietary, SymmetricAlgorithm = algo, Passphrase = "pass " + algo });
            }
        }

        [Fact]
        public void WrongPassPhraseFails()
        {
            // No SymmetricAlgorithm is set, so both steps use the binder default.
            string encrypted = Encrypt(new EncryptBinder { EncryptionType = LegacyEncryptType.ProprietaryPassPhrase, Passphrase = "right" });
            var decrypt = new DecryptBinder { EncryptionType = LegacyEncryptType.Proprietary, Passphrase = "wrong" };
            var e = Assert.Throws<ActivityException>(() => Decrypt(encrypted, decrypt));
            Assert.Equal(CryptographyErrors.CryptographyFailed, e.Code);
            Assert.Contains("passphrase is wrong", e.Message);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(decrypt.RDestination)));
        }

        [Theory]
        [InlineData(KeyContainerLevel.User)]
        [InlineData(KeyContainerLevel.Machine)]
        public void KeyRoundTrip(KeyContainerLevel level)
        {
            // A unique container name keeps runs from colliding on the shared User or Machine
            // store.
            string name = "test-" + Guid.NewGuid().ToString("N");
            string keys = Steps.NewFolder(), pub = keys + "/public.xml", priv = keys + "/private.xml";
            Func<string, string, EncryptBinder> encrypt = (file, container) => new EncryptBinder { EncryptionType = LegacyEncryptType.ProprietaryKey, PublicKeyFile = file, KeyContainerName = container, KeyContainerLevel = level };
            Func<string, string, DecryptBinder> decrypt = (file, container) => new DecryptBinder { EncryptionType = LegacyEncryptType.KeyContainer, PrivateKeyFile = file, KeyContainerName = container, KeyContainerLevel = level };
            // The container is created before the try block, so a failed creation skips the
            // delete.
            Steps.Run(new CreateBinder { RKeyContainerName = name, RKeySize = 1024, KeyContainerLevel = level });
            try
            {
                // Exports the container's key pair to the two XML files that the file-based
                // encrypt and decrypt below use.
                Steps.Run(new GenerateKeyFilesBinder { RKeyContainerName = name, KeyContainerLevel = level, RPrivateKeyFile = priv, RPublicKeyFile = pub });
                string encrypted = Encrypt(encrypt(pub, null));
                // The same ciphertext decrypts once with the private key file and once with the
                // container itself.
                Decrypt(encrypted, decrypt(priv, null));
                Decrypt(encrypted, decrypt(null, name));
                // The public key file cannot decrypt and must fail with CryptographyFailed.
                var e = Assert.Throws<ActivityException>(() => Decrypt(encrypted, decrypt(pub, null)));
                Assert.Equal(CryptographyErrors.CryptographyFailed, e.Code);
                // The other direction: encrypt with the container, then decrypt with the exported
                // private key file.
                Decrypt(Encrypt(encrypt(null, name)), decrypt(priv, null));
            }
            finally
            {
                // Deletion runs even when an assertion above throws, so no test container is left
                // behind.
                Steps.Run(new DeleteBinder { RKeyContainerName = name, KeyContainerLevel = level });
            }
        }

        [Fact]
        public void MissingContainerFails()
        {
            // This container is never created, so both steps must fail to find it.
            string name = "missing-" + Guid.NewGuid().ToString("N");
            string output = Steps.NewFolder();
            string input = Steps.WithFiles(Names) + "/*.txt";
            // Both steps read the same input and write to the same output folder, so the final
            // check covers them both.
            var steps = new object[]
            {
                new EncryptBinder { EncryptionType = LegacyEncryptType.ProprietaryKey, KeyContainerName = name, RSource = input, RDestination = output + "/*.*" },
                new DecryptBinder { EncryptionType = LegacyEncryptType.KeyContainer, KeyContainerName = name, RSource = input, RDestination = output + "/*.*" }
            };
            foreach (object step in steps)
            {
                // Each step gets its own host so its LogLines can be checked alone.
                var host = new CryptographyPluginRuntime();
                var e = Assert.Throws<ActivityException>(() => host.Run(step));
                Assert.Equal(CryptographyErrors.CryptographyFailed, e.Code);
                // The level reads "User" or "UserContainer": the two names share one value.
                Assert.Contains(host.LogLines, line => line.StartsWith("Error: Key container '" + name + "' does not exist at User"));
            }
            // Neither failed step may write any output file.
            Assert.Empty(Directory.GetFiles(output));
        }
    }
}
