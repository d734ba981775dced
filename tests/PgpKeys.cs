/*
 * Builds throwaway OpenPGP identities with Bouncy Castle once, writes them to keyring files in a
 * fresh folder and exposes their paths and Alice's key id to the test classes. Each identity comes
 * from the same generator: an RSA primary key for certifying and signing, a subkey for encryption,
 * and a secret part protected by the owner's password.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Tests
{
    /// <summary>
    /// Test keyrings, made once per test class: Alice and Bob (RSA 1024, a signing primary key and an
    /// encryption subkey, as gpg makes them) in an armored public keyring and a binary secret keyring;
    /// Carol, whose secret keyring alone holds her key and whose public key is in no keyring.
    /// </summary>
    public class PgpKeys
    {
        /// <summary>
        /// These passwords unlock each private key in the secret keyrings; tests pass them as
        /// signer or recipient passwords.
        /// </summary>
        public const string AlicePassword = "alice-pw";
        public const string BobPassword = "bob-pw";
        public const string CarolPassword = "carol-pw";

        public PgpKeys()
        {
            string folder = Steps.NewFolder();
            PublicRing = Path.Combine(folder, "pubring.asc");
            SecretRing = Path.Combine(folder, "secring.gpg");
            CarolSecretRing = Path.Combine(folder, "carol.gpg");
            PgpKeyRingGenerator alice = Generate("Alice <alice@example.com>", AlicePassword);
            PgpKeyRingGenerator bob = Generate("Bob <bob@example.com>", BobPassword);
            // "X16" gives exactly 16 uppercase hex digits, zero padded, so a key id such as
            // 0x00AB... keeps its leading zeros.
            AliceKeyId = alice.GeneratePublicKeyRing().GetPublicKey().KeyId.ToString("X16");
            // Both public keyrings go through one armor stream; disposing it writes the closing
            // armor line.
            using (Stream file = File.Create(PublicRing))
            using (ArmoredOutputStream armor = new ArmoredOutputStream(file))
            {
                alice.GeneratePublicKeyRing().Encode(armor);
                bob.GeneratePublicKeyRing().Encode(armor);
            }
            // The secret keyring is binary, with both keyrings written one after the other into
            // the same file.
            using (Stream file = File.Create(SecretRing))
            {
                alice.GenerateSecretKeyRing().Encode(file);
                bob.GenerateSecretKeyRing().Encode(file);
            }
            // Carol's secret keyring gets its own file and her public key is written nowhere, so
            // her signatures can't be verified.
            File.WriteAllBytes(CarolSecretRing, Generate("Carol <carol@example.com>", CarolPassword).GenerateSecretKeyRing().GetEncoded());
        }

        public string PublicRing { get; private set; }
        public string SecretRing { get; private set; }
        public string CarolSecretRing { get; private set; }

        /// <summary>Alice's primary key id, 16 hex digits.</summary>
        public string AliceKeyId { get; private set; }

        private static PgpKeyRingGenerator Generate(string userId, string password)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator rsa = new RsaKeyPairGenerator();
            // Exponent 65537, 1024-bit modulus and a prime certainty of 12 keep generation fast
            // for tests.
            rsa.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), random, 1024, 12));
            PgpKeyPair primary = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsa.GenerateKeyPair(), DateTime.UtcNow);
            PgpKeyPair subkey = new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsa.GenerateKeyPair(), DateTime.UtcNow);
            PgpSignatureSubpacketGenerator signing = new PgpSignatureSubpacketGenerator();
            signing.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
            PgpSignatureSubpacketGenerator encrypting = new PgpSignatureSubpacketGenerator();
            encrypting.SetKeyFlags(false, KeyFlags.EncryptComms | KeyFlags.EncryptStorage);
            // The primary key self-certifies the user id; its secret part is encrypted with
            // AES-256 under the password, with the SHA-1 checksum flag set.
            PgpKeyRingGenerator generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification, primary, userId,
                SymmetricKeyAlgorithmTag.Aes256, password.ToCharArray(), true, signing.Generate(), null, random);
            // The key flags restrict this subkey to encryption, so encryption uses it instead of
            // the signing primary key.
            generator.AddSubKey(subkey, encrypting.Generate(), null);
            return generator;
        }
    }
}
