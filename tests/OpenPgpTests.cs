/*
 * Drives the OpenPGP steps through full round trips against one shared set of keyrings: files are
 * encrypted, signed or both, then decrypted or verified, and the output files and result datasets
 * are checked. Small helpers build binders with the common settings, and each test adds the
 * options it varies. Damaged inputs, wrong keys and wrong passphrases show which failures are
 * thrown and which are only logged and recorded as a false row, and the tests check that no output
 * file is written in those cases.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Runtime;
using BelveNex.Resources.Plugins.Cryptography;
using Xunit;

namespace Tests
{
    /// <summary>The OpenPGP paths of the encrypt, decrypt, sign, verify and combined steps.</summary>
    public class OpenPgpTests : IClassFixture<PgpKeys>
    {
        /// <summary>
        /// xUnit builds one PgpKeys for the whole class and hands it to every test instance, so the
        /// RSA keys are generated once rather than per test.
        /// </summary>
        private readonly PgpKeys keys;

        public OpenPgpTests(PgpKeys keys)
        {
            this.keys = keys;
        }

        private static string Read(string folder, string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        private EncryptBinder Encrypt(string source, string destination)
        {
            // Recipients are not set here; each caller adds its own, and the ".pgp" extension is
            // appended to every output name.
            return new EncryptBinder { RSource = source, RDestination = destination, AppendExtension = ".pgp", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing, UseNewFeatures = true };
        }

        private DecryptBinder Decrypt(string source, string destination)
        {
            // Removing ".pgp" turns "a.txt.pgp" back into "a.txt", which is the name the tests
            // read afterwards.
            return new DecryptBinder { RSource = source, RDestination = destination, RemoveExtension = ".pgp", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing };
        }

        private SignBinder Sign(string source, string destination, SignType type)
        {
            var sign = new SignBinder { RSource = source, RDestination = destination, SignType = type, RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing };
            // The password is needed because the secret keyring stores each private key encrypted
            // with its owner's password.
            sign.SignersCollection.Add(new Signer { KeyId = "alice@example.com", Password = PgpKeys.AlicePassword });
            return sign;
        }

        private VerifyBinder Verify(string source, SignType type)
        {
            // Rows of the "verified" dataset are read by position: index 3 holds the signature
            // type, 4 the signer's user id and 5 the status text.
            return new VerifyBinder { RSource = source, SignType = type, RemoveExtension = ".pgp", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing, ResultDataset = "verified" };
        }

        private EncryptAndSignBinder EncryptAndSign(string source, string destination, string signer, string password)
        {
            var binder = new EncryptAndSignBinder { RSource = source, RDestination = destination, AppendExtension = ".pgp", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing, UseNewFeatures = true };
            // Bob is always a recipient, so the DecryptAndVerify helper, which unlocks Bob's key,
            // can read whatever this helper writes.
            binder.RecipientsCollection.Add(new Recipient { KeyId = "bob@example.com" });
            binder.SignersCollection.Add(new Signer { KeyId = signer, Password = password });
            return binder;
        }

        private DecryptAndVerifyBinder DecryptAndVerify(string source, string destination)
        {
            // Rows of "checked" carry the verification status at index 4 and the decryption result
            // at index 5.
            var binder = new DecryptAndVerifyBinder { RSource = source, RDestination = destination, RemoveExtension = ".pgp", RPublicKeyRing = keys.PublicRing, RSecretKeyRing = keys.SecretRing, AutoVerify = true, ResultDataset = "checked" };
            binder.RecipientsCollection.Add(new Recipient { KeyId = "bob@example.com", Password = PgpKeys.BobPassword });
            return binder;
        }

        [Fact]
        public void EncryptsToKeyIdAndEmailThenDecryptsAndTellsTruncatedData()
        {
            string source = Steps.WithFiles("a.txt", "b.txt", "c.log");
            string encrypted = Steps.NewFolder();
            string decrypted = Steps.NewFolder();
            // The "*.txt" mask selects a.txt and b.txt but not c.log, and "*.*" as destination
            // keeps each source name, to which ".pgp" is appended.
            var encrypt = Encrypt(source + "/*.txt", encrypted + "/*.*");
            // With a key id here and an email below, the message is encrypted to both keys, which
            // is why Bob alone can decrypt it later.
            encrypt.RecipientsCollection.Add(new Recipient { KeyId = "0x" + keys.AliceKeyId });
            encrypt.Email = "bob@example.com";
            encrypt.CompressionAlgorithm = OpenPgpCompressionAlgorithm.Zip;
            encrypt.Armor = true;
            encrypt.ResultDataset = "encrypted";
            // Zip compression and armor together give the ASCII message header checked below.
            var host = Steps.Run(encrypt);

            var rows = host.Datasets["encrypted"].Rows;
            // The result dataset has a fixed column order; index 3 is the per-file result as a
            // boolean.
            Assert.Equal(new[] { "Source", "Destination", "Recipient", "Result", "Error" }, host.Datasets["encrypted"].Columns);
            Assert.Equal(new[] { Path.Combine(source, "a.txt"), Path.Combine(source, "b.txt") }, rows.Select(r => (string)r[0]));
            Assert.All(rows, r => Assert.Equal(true, r[3]));
            Assert.StartsWith("-----BEGIN PGP MESSAGE-----", Read(encrypted, "a.txt.pgp"));
            Assert.False(File.Exists(Path.Combine(encrypted, "c.log.pgp")));

            // Bob's password unlocks his key; Alice's, tried first, is not unlocked by the empty passphrase.
            var decrypt = Decrypt(encrypted + "/*.pgp", decrypted + "/*.*");
            decrypt.RecipientsCollection.Add(new Recipient { KeyId = "bob@example.com", Password = PgpKeys.BobPassword });
            Steps.Run(decrypt);
            Assert.Equal("content of a.txt", Read(decrypted, "a.txt"));
            Assert.Equal("content of b.txt", Read(decrypted, "b.txt"));

            string truncated = Steps.NewFolder();
            string damaged = Steps.NewFolder();
            byte[] whole = File.ReadAllBytes(Path.Combine(encrypted, "a.txt.pgp"));
            // Keeping only the first half, e.g. 400 of 800 bytes, leaves a header that parses but
            // data that ends early.
            File.WriteAllBytes(Path.Combine(truncated, "a.txt.pgp"), whole.Take(whole.Length / 2).ToArray());
            var decryptTruncated = Decrypt(truncated + "/*.pgp", damaged + "/*.*");
            decryptTruncated.ResultDataset = "decrypted";
            // This run returns normally instead of throwing: the failure is logged and recorded as
            // a false row, and no partial plain file is written.
            host = Steps.Run(decryptTruncated);
            Assert.Contains("Error: " + R.ErrorInvalidData, host.LogLines);
            // Skip(3) leaves the Result and Error columns, so the row must read false followed by
            // the invalid data message.
            Assert.Equal(new object[] { false, R.ErrorInvalidData }, host.Datasets["decrypted"].Rows.Single().Skip(3));
            Assert.False(File.Exists(Path.Combine(damaged, "a.txt")));
        }

        [Fact]
        public void PassphraseOnlyRoundTripAndWrongPassphrase()
        {
            string source = Steps.WithFiles("a.txt");
            string encrypted = Steps.NewFolder();
            // Only a passphrase is given, with CAST5 and old packet headers; a destination of just
            // a folder keeps the source name plus ".pgp".
            var encrypt = new EncryptBinder { RSource = source + "/*.txt", RDestination = encrypted + "/", AppendExtension = ".pgp", EncryptionType = LegacyEncryptType.Proprietary, Passphrase = "secret words", OpenPgpSymmetricAlgorithm = OpenPgpSymmetricAlgorithm.CAST5, UseOldPackets = true };
            Steps.Run(encrypt);

            string decrypted = Steps.NewFolder();
            // A different legacy type name, Classic, reads what the Proprietary setting wrote,
            // since both go through the passphrase path.
            Steps.Run(new DecryptBinder { RSource = encrypted + "/*.pgp", RDestination = decrypted + "/*.*", RemoveExtension = ".pgp", EncryptionType = LegacyEncryptType.Classic, Passphrase = "secret words" });
            Assert.Equal("content of a.txt", Read(decrypted, "a.txt"));

            string wrong = Steps.NewFolder();
            // A wrong passphrase is thrown as an error, not just logged, with the
            // CryptographyFailed code and a message naming the passphrase.
            var error = Assert.Throws<ActivityException>(() => Steps.Run(new DecryptBinder { RSource = encrypted + "/*.pgp", RDestination = wrong + "/*.*", RemoveExtension = ".pgp", EncryptionType = LegacyEncryptType.Classic, Passphrase = "other words" }));
            Assert.Equal(CryptographyErrors.CryptographyFailed, error.Code);
            Assert.Contains("passphrase", error.Message);
            Assert.False(File.Exists(Path.Combine(wrong, "a.txt")));
        }

        [Fact]
        public void EncryptsTarAndExtractsIt()
        {
            string source = Steps.WithFiles("a.txt", "sub/b.txt");
            string encrypted = Steps.NewFolder();
            // With TAR on, every selected file, including sub/b.txt from the subfolder, goes into
            // one archive named by the destination, so only files.tar.pgp comes out.
            var encrypt = Encrypt(source + "/*.txt", encrypted + "/files.tar");
            encrypt.IncludeSubFolders = true;
            encrypt.TAR = true;
            encrypt.RecipientsCollection.Add(new Recipient { KeyId = "alice@example.com" });
            Steps.Run(encrypt);
            Assert.Equal(new[] { "files.tar.pgp" }, Directory.GetFiles(encrypted).Select(Path.GetFileName));

            string decrypted = Steps.NewFolder();
            var decrypt = Decrypt(encrypted + "/*.pgp", decrypted + "/*.*");
            // No recipient is listed; the message was encrypted to Alice, so her password is given
            // as the passphrase to unlock her secret key.
            decrypt.Passphrase = PgpKeys.AlicePassword;
            decrypt.ExtractTARArchive = true;
            Steps.Run(decrypt);
            Assert.Equal("content of a.txt", Read(decrypted, "a.txt"));
            Assert.Equal("content of sub/b.txt", Read(decrypted, "sub/b.txt"));
            // Extraction keeps relative paths such as sub/b.txt and leaves no files.tar behind.
            Assert.False(File.Exists(Path.Combine(decrypted, "files.tar")));

            // A changed byte in the encrypted TAR's padding fails the integrity check; nothing is unpacked.
            string changed = Steps.NewFolder();
            byte[] message = File.ReadAllBytes(Path.Combine(encrypted, "files.tar.pgp"));
            // XOR with 1 flips a single bit and keeps the length, so the message still parses and
            // only the integrity check can catch the change.
            message[message.Length - 200] ^= 1;
            File.WriteAllBytes(Path.Combine(changed, "files.tar.pgp"), message);
            string unpacked = Steps.NewFolder();
            decrypt.RSource = changed + "/*.pgp";
            decrypt.RDestination = unpacked + "/*.*";
            var error = Assert.Throws<ActivityException>(() => Steps.Run(decrypt));
            Assert.Contains("integrity", error.Message);
            // The check must fail before anything is unpacked; not even a partial entry may appear
            // in the folder.
            Assert.Empty(Directory.GetFileSystemEntries(unpacked));
        }

        [Fact]
        public void AttachedSignatureVerifiesForListedSignersOnly()
        {
            string source = Steps.WithFiles("a.txt");
            string signed = Steps.NewFolder();
            var sign = Sign(source + "/*.txt", signed + "/*.*", SignType.Attached);
            sign.AppendExtension = ".pgp";
            sign.CompressionAlgorithm = OpenPgpCompressionAlgorithm.ZLib;
            Steps.Run(sign);

            string restored = Steps.NewFolder();
            var verify = Verify(signed + "/*.pgp", SignType.Attached);
            verify.Destination = restored + "/*.*";
            // Substring(8) keeps the last 8 of the 16 hex digits, e.g. "0123456789ABCDEF" gives
            // "89ABCDEF", the short form of Alice's key id, which must still match the signer.
            verify.SignersCollection.Add(new Signer { KeyId = keys.AliceKeyId.Substring(8) });
            var row = Steps.Run(verify).Datasets["verified"].Rows.Single();
            Assert.Equal("Valid", row[5]);
            Assert.Contains("Alice <alice@example.com>", (string)row[4]);
            // Giving a Destination to an attached verify also writes the signed content back out
            // as a plain file.
            Assert.Equal("content of a.txt", Read(restored, "a.txt"));

            verify = Verify(signed + "/*.pgp", SignType.Attached);
            // The signature itself is sound, but with Bob as the only expected signer, Alice's
            // signature counts as made by no listed key, hence KeyNotFound.
            verify.SignersCollection.Add(new Signer { KeyId = "bob@example.com" });
            row = Steps.Run(verify).Datasets["verified"].Rows.Single();
            Assert.Equal("KeyNotFound", row[5]);
        }

        [Fact]
        public void DetachedSignatureTellsChangedData()
        {
            string source = Steps.WithFiles("a.txt");
            string signed = Steps.NewFolder();
            var sign = Sign(source + "/*.txt", signed + "/*.*", SignType.Detached);
            sign.AppendExtension = ".sig";
            sign.Armor = true;
            // Text mode, SHA-512 and armor together still give a detached signature that verifies
            // against the untouched source file.
            sign.TextCompatibilityMode = true;
            sign.HashAlgorithm = OpenPgpHashAlgorithm.SHA512;
            Steps.Run(sign);
            Assert.StartsWith("-----BEGIN PGP SIGNATURE-----", Read(signed, "a.txt.sig"));

            // For a detached check the source is the original data and the signature comes from
            // RSignatureFile; AutoVerify accepts any signer found in the keyring.
            var verify = Verify(source + "/a.txt", SignType.Detached);
            verify.RSignatureFile = Path.Combine(signed, "a.txt.sig");
            verify.AutoVerify = true;
            var row = Steps.Run(verify).Datasets["verified"].Rows.Single();
            Assert.Equal(SignType.Detached, row[3]);
            Assert.Equal("Valid", row[5]);

            File.AppendAllText(Path.Combine(source, "a.txt"), " changed");
            // The same binder is run again, so it rereads the changed file and the stored
            // signature no longer matches it.
            row = Steps.Run(verify).Datasets["verified"].Rows.Single();
            Assert.Equal("Invalid", row[5]);
        }

        [Fact]
        public void DetachedVerifyRefusesSignedMessage()
        {
            string source = Steps.WithFiles("a.txt", "other.txt");
            string signed = Steps.NewFolder();
            Steps.Run(Sign(source + "/a.txt", signed + "/a.pgp", SignType.Attached));

            var verify = Verify(source + "/other.txt", SignType.Detached);
            // An attached signed message used as a signature file must be refused with an error
            // rather than checked against other.txt.
            verify.RSignatureFile = Path.Combine(signed, "a.pgp");
            verify.AutoVerify = true;
            Assert.Contains("not a detached signature", Assert.Throws<ActivityException>(() => Steps.Run(verify)).Message);
        }

        [Fact]
        public void FailedEncryptionIntoItsSourceKeepsTheSource()
        {
            string source = Steps.WithFiles("a.txt");
            // Without an appended extension and with overwrite on, the output path is the source
            // file itself.
            var encrypt = Encrypt(source + "/*.txt", source + "/*.*");
            encrypt.AppendExtension = null;
            encrypt.OverwriteIfExist = true;
            encrypt.RecipientsCollection.Add(new Recipient { KeyId = "alice@example.com" });
            Assert.Throws<ActivityException>(() => Steps.Run(encrypt));
            // The run fails, yet the source still holds its original text, so the step must not
            // replace the source before it succeeds.
            Assert.Equal("content of a.txt", Read(source, "a.txt"));
        }

        [Fact]
        public void SignsTarAndExtractsItOnVerify()
        {
            string source = Steps.WithFiles("a.txt", "sub/b.txt");
            string signed = Steps.NewFolder();
            var sign = Sign(source + "/*.txt", signed + "/files.tar", SignType.Attached);
            sign.IncludeSubFolders = true;
            sign.TAR = true;
            sign.AppendExtension = ".pgp";
            // Old packet headers and a TAR archive must still produce an attached signature that
            // verifies and extracts.
            sign.UseOldPackets = true;
            Steps.Run(sign);

            string restored = Steps.NewFolder();
            var verify = Verify(signed + "/*.pgp", SignType.Attached);
            verify.Destination = restored + "/*.*";
            verify.ExtractTARArchive = true;
            verify.AutoVerify = true;
            Assert.Equal("Valid", Steps.Run(verify).Datasets["verified"].Rows.Single()[5]);
            Assert.Equal("content of a.txt", Read(restored, "a.txt"));
            Assert.Equal("content of sub/b.txt", Read(restored, "sub/b.txt"));
        }

        [Fact]
        public void EncryptsAndSignsThenDecryptsByKeyOrPassphraseButNotWithWrongKey()
        {
            string source = Steps.WithFiles("a.txt", "b.txt");
            string encrypted = Steps.NewFolder();
            // The message gets three ways in: Bob from the helper, Alice by key id here without
            // "0x", and the shared passphrase set below.
            var encrypt = EncryptAndSign(source + "/*.txt", encrypted + "/*.*", "0x" + keys.AliceKeyId, PgpKeys.AlicePassword);
            encrypt.RecipientsCollection.Add(new Recipient { KeyId = keys.AliceKeyId });
            encrypt.UsePassphrase = true;
            encrypt.Passphrase = "shared";
            encrypt.ProtectionLevel = ProtectionLevel.High;
            encrypt.CompressionAlgorithm = OpenPgpCompressionAlgorithm.BZip2;
            encrypt.HashAlgorithm = OpenPgpHashAlgorithm.SHA384;
            encrypt.Armor = true;
            encrypt.InputText = true;
            Steps.Run(encrypt);

            string decrypted = Steps.NewFolder();
            // Decrypting as Bob yields one row per file, each with a valid signature and a true
            // result.
            var rows = Steps.Run(DecryptAndVerify(encrypted + "/*.pgp", decrypted + "/*.*")).Datasets["checked"].Rows;
            Assert.Equal(2, rows.Count);
            Assert.All(rows, r => Assert.Equal("Valid", r[4]));
            Assert.All(rows, r => Assert.Equal(true, r[5]));
            Assert.Equal("content of b.txt", Read(decrypted, "b.txt"));
            // Without a destination the messages are only checked.
            rows = Steps.Run(DecryptAndVerify(encrypted + "/*.pgp", null)).Datasets["checked"].Rows;
            Assert.All(rows, r => Assert.Equal(new object[] { "Valid", true }, r.Skip(4).Take(2)));

            string plain = Steps.NewFolder();
            // The passphrase alone opens the same message through the plain decrypt step, with no
            // key involved.
            Steps.Run(new DecryptBinder { RSource = encrypted + "/*.pgp", RDestination = plain + "/*.*", RemoveExtension = ".pgp", EncryptionType = LegacyEncryptType.Classic, Passphrase = "shared" });
            Assert.Equal("content of a.txt", Read(plain, "a.txt"));

            string wrong = Steps.NewFolder();
            var decrypt = DecryptAndVerify(encrypted + "/a.txt.pgp", wrong + "/*.*");
            // Carol's secret keyring holds no key for any recipient, so decryption fails, is
            // logged and recorded as false, and writes no file.
            decrypt.RSecretKeyRing = keys.CarolSecretRing;
            var host = Steps.Run(decrypt);
            // Formatting with an empty string keeps only the fixed front of the message, so only
            // the prefix is compared.
            Assert.Contains(host.LogLines, l => l.StartsWith("Error: " + string.Format(R.ErrorDecryptAndVerifyFailed_f, string.Empty)));
            Assert.Equal(false, host.Datasets["checked"].Rows.Single()[5]);
            Assert.False(File.Exists(Path.Combine(wrong, "a.txt")));
        }

        [Fact]
        public void SignerMissingFromPublicKeyringIsKeyNotFound()
        {
            string source = Steps.WithFiles("a.txt");
            string encrypted = Steps.NewFolder();
            // Carol signs from her own secret keyring; Bob stays the recipient, so decryption
            // still works.
            var encrypt = EncryptAndSign(source + "/*.txt", encrypted + "/*.*", "carol@example.com", PgpKeys.CarolPassword);
            encrypt.RSecretKeyRing = keys.CarolSecretRing;
            Steps.Run(encrypt);

            string decrypted = Steps.NewFolder();
            var row = Steps.Run(DecryptAndVerify(encrypted + "/*.pgp", decrypted + "/*.*")).Datasets["checked"].Rows.Single();
            // Her public key is in no keyring, so the signature can't be checked and is reported
            // as KeyNotFound, while the plain file is still written.
            Assert.Equal("KeyNotFound", row[4]);
            Assert.Equal("content of a.txt", Read(decrypted, "a.txt"));
        }
    }
}
