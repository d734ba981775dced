/*
 * Field-only records carry each OpenPGP operation's settings. WriteConstruct adds how the output
 * is written, and the concrete classes add keys, passphrase and algorithms. The combined
 * operations derive from the single ones, so an EncryptAndSignConstruct can go wherever an
 * EncryptConstruct is taken. PgpClient fills these records from its arguments and passes them to
 * OpenPgpClient.
 */
using System.Collections.Generic;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Plugins.Cryptography.Data;

namespace BelveNex.Plugins.Cryptography.Constructs
{
    /// <summary>One file's outcome, as a row of the result dataset.</summary>
    public class FileConstruct
    {
        public string Source;
        public string Destination;
        public string Recipient;
        public string Signer;
        public bool Result;
        public string Error;
    }

    /// <summary>What every OpenPGP operation is given.</summary>
    public abstract class OpenPgpConstruct
    {
        public string Source;
        public string Destination;
        public string PublicKeyRing;
        public string SecretKeyRing;
        public bool UseNewFeatures;
        public bool UseOldPackets;
    }

    /// <summary>What the writing operations share: the files and how the message is written.</summary>
    public abstract class WriteConstruct : OpenPgpConstruct
    {
        public List<string> SourceFiles;
        public bool TARArchive;
        public bool Armor;
        public bool SelfExtract;
        /// <summary>
        /// PgpClient maps its compress flag 1 to Zip and any other value to Uncompressed.
        /// </summary>
        public OpenPgpCompressionAlgorithm CompressionMode;
    }

    public class EncryptConstruct : WriteConstruct
    {
        /// <summary>
        /// PgpClient.encryptP splits a comma-separated string into one LegacyKey per piece, with no
        /// Password; an empty string still gives one key with an empty KeyId.
        /// </summary>
        public List<LegacyKey> Recipients;
        public string Passphrase;
        public OpenPgpSymmetricAlgorithm SymmetricKeyAlgorithm;
    }

    public class SignConstruct : WriteConstruct
    {
        public List<LegacyKey> Signers;
        public SignType SignMode;
        public OpenPgpHashAlgorithm HashAlgorithm;
        public bool TextCompatibilityMode;
    }

    public class EncryptAndSignConstruct : EncryptConstruct
    {
        /// <summary>
        /// Repeated here because this class derives from EncryptConstruct, not SignConstruct.
        /// </summary>
        public List<LegacyKey> Signers;
        public OpenPgpHashAlgorithm HashAlgorithm;
        public bool TextCompatibilityMode;
        public ProtectionLevel ProtectionLevel;
        public bool InputText;
    }

    public class DecryptConstruct : OpenPgpConstruct
    {
        /// <summary>
        /// PgpClient.Decryption starts this list empty; decryptP adds one key whose Password is
        /// also the Passphrase, while decryptC leaves it empty.
        /// </summary>
        public List<LegacyKey> Recipients;
        public string Passphrase;
        public bool ExtractTar;
    }

    public class DecryptAndVerifyConstruct : DecryptConstruct
    {
        public List<LegacyKey> Signers;
        public bool AutoVerify;
    }

    public class VerifyConstruct : OpenPgpConstruct
    {
        public List<LegacyKey> Signers;
        public bool AutoVerify;
        public SignType SignMode;
        public string SignatureFile;
        public bool ExtractTar;
    }
}
