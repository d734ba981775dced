/*
 * Runs the older PGP toolkit encryption types through round trips against the shared keyrings and
 * checks that one of their messages can also be read by the standard OpenPGP path. A single helper
 * encrypts two files, decrypts them, checks every row and content, and returns the encrypted
 * folder for further checks. Wrong passphrases and unknown recipients must fail with specific
 * codes.
 */
using System.IO;
using System.Linq;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Runtime;
using Xunit;

namespace Tests
{
    /// <summary>The PGP toolkit's types, MicrosoftPGP -> Advanced and MicrosoftPGPClassic -> Conventional.</summary>
    public class PgpClientTests : IClassFixture<PgpKeys>
    {
        private readonly PgpKeys keys;

        public PgpClientTests(PgpKeys keys)
        {
            this.keys = keys;
        }

        private string RoundTrip(EncryptBinder encrypt, DecryptBinder decrypt)
        {
            // WithFiles gives each file the text "content of " plus its name, which the checks
            // below rely on.
            string source = Steps.WithFiles("a.txt", "b.txt"), encrypted = Steps.NewFolder(), decrypted = Steps.NewFolder();
            encrypt.RSource = source + "/*.txt";
            encrypt.RDestination = encrypted + "/*.*";
            encrypt.AppendExtension = ".pgp";
            // The chained assignment gives both binders the same keyrings, so the decrypt can find
            // the keys the encrypt used.
            encrypt.RPublicKeyRing = decrypt.RPublicKeyRing = keys.PublicRing;
            encrypt.RSecretKeyRing = decrypt.RSecretKeyRing = keys.SecretRing;
            Steps.Run(encrypt);
            decrypt.RSource = encrypted + "/*.pgp";
            decrypt.RDestination = decrypted + "/*.*";
            decrypt.RemoveExtension = ".pgp";
            decrypt.ResultDataset = "result";
            // r[3] is the per-file result; exactly two true rows means both files decrypted.
            Assert.Equal(2, Steps.Run(decrypt).Datasets["result"].Rows.Count(r => (bool)r[3]));
            foreach (string name in new[] { "a.txt", "b.txt" })
                Assert.Equal("content of " + name, File.ReadAllText(Path.Combine(decrypted, name)));
            return encrypted;
        }

        [Fact]
        public void PublicKeyRoundTripReadableAsOpenPgp()
        {
            string encrypted = RoundTrip(
                new EncryptBinder { EncryptionType = LegacyEncryptType.MicrosoftPGP, Email = "alice@example.com,bob@example.com", Armor = true, Compress = true },
                new DecryptBinder { EncryptionType = LegacyEncryptType.Advanced, Email = "bob@example.com", Passphrase = PgpKeys.BobPassword });
            // A single file path as destination takes the output of the one selected message;
            // reading it with Standard shows the message is plain OpenPGP.
            var standard = new DecryptBinder { EncryptionType = LegacyEncryptType.Standard, RSource = encrypted + "/a.txt.pgp", RDestination = Steps.NewFolder() + "/a.txt", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing, Passphrase = PgpKeys.AlicePassword };
            Steps.Run(standard);
            Assert.Equal("content of a.txt", File.ReadAllText(standard.RDestination));
        }

        [Fact]
        public void PassphraseRoundTripAndWrongPassphrase()
        {
            string encrypted = RoundTrip(
                new EncryptBinder { EncryptionType = LegacyEncryptType.MicrosoftPGPClassic, Passphrase = "secret", PgpSymmetricAlgorithm = PgpAlgo.CAST5 },
                new DecryptBinder { EncryptionType = LegacyEncryptType.Conventional, Passphrase = "secret" });
            var wrong = new DecryptBinder { EncryptionType = LegacyEncryptType.Conventional, RSource = encrypted + "/*.pgp", RDestination = Steps.NewFolder() + "/*.*", Passphrase = "wrong" };
            // A wrong passphrase here is thrown with DecryptFailed, a different code from the
            // OpenPGP passphrase path.
            Assert.Equal(CryptographyErrors.DecryptFailed, Assert.Throws<ActivityException>(() => Steps.Run(wrong)).Code);
        }

        [Fact]
        public void UnknownRecipientIsKeyNotFound()
        {
            string output = Steps.NewFolder();
            var encrypt = new EncryptBinder { EncryptionType = LegacyEncryptType.MicrosoftPGP, RSource = Steps.WithFiles("a.txt") + "/*.txt", RDestination = output + "/*.*", Email = "nobody@example.com", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing };
            // An email with no matching key fails before any output file is created.
            Assert.Equal(CryptographyErrors.KeyNotFoundOnly, Assert.Throws<ActivityException>(() => Steps.Run(encrypt)).Code);
            Assert.Empty(Directory.GetFiles(output));

            // An older output that may be overwritten does not pass for this run's.
            File.WriteAllText(Path.Combine(output, "a.txt"), "older");
            encrypt.OverwriteIfExist = true;
            // The code stays KeyNotFoundOnly, so the existing a.txt is not counted as something
            // this run produced.
            Assert.Equal(CryptographyErrors.KeyNotFoundOnly, Assert.Throws<ActivityException>(() => Steps.Run(encrypt)).Code);
        }
    }
}
