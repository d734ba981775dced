/*
 * Plain settings classes that XmlSerializer fills from a step's XML, where the root element's
 * local name picks the class. Each class needs its public parameterless constructor, so the
 * property initializers here set what a document that omits an element ends up with. Enum
 * properties without an initializer start at their zero member, and string and object properties
 * without one stay null. FileOptionsFilterBinder holds the file selection, output and keyring
 * settings shared by the six file steps, which add their own targets, keys and algorithms.
 */
using System.Collections.Generic;
using BelveNex.Plugins.Cryptography.Actions;

namespace BelveNex.Plugins.Cryptography.Binders.Cryptography
{
    // The settings of each step, as the host loads them (XmlSerializer). Names starting with R are
    // the required settings.

    public class CreateBinder
    {
        public string RKeyContainerName { get; set; }
        /// <summary>
        /// An absent element leaves 0, since no initializer sets a size.
        /// </summary>
        public int RKeySize { get; set; }
        /// <summary>
        /// Defaults to User, the zero member; Machine and LocalMachine are the same value, so
        /// either name reads as the same level.
        /// </summary>
        public KeyContainerLevel KeyContainerLevel { get; set; }
    }

    public class DeleteBinder
    {
        public string RKeyContainerName { get; set; }
        public KeyContainerLevel KeyContainerLevel { get; set; }
    }

    public class GenerateKeyFilesBinder
    {
        public string RKeyContainerName { get; set; }
        public KeyContainerLevel KeyContainerLevel { get; set; }
        public string RPrivateKeyFile { get; set; }
        public string RPublicKeyFile { get; set; }
    }

    /// <summary>A date setting; the expression is parsed with the current culture.</summary>
    public class DateTimeBinder
    {
        public string DateTimeExpression { get; set; }
    }

    /// <summary>The attribute states; they narrow the selection only when AttributeFilter is set.</summary>
    public class AttributesBinder
    {
        public string AttributeFilter { get; set; }
        /// <summary>
        /// Each state starts at Ignore, the enum's zero, so a state the XML leaves out does not
        /// narrow the selection.
        /// </summary>
        public AttributeState ReadOnly { get; set; }
        public AttributeState Archive { get; set; }
        public AttributeState System { get; set; }
        public AttributeState Hidden { get; set; }
        public AttributeState Compression { get; set; }
        public AttributeState Encryption { get; set; }
    }

    /// <summary>Which files a step takes, and how it writes their outputs.</summary>
    public abstract class FileOptionsFilterBinder
    {
        public string RSource { get; set; }
        public bool MatchCase { get; set; }
        public string ExcludeMask { get; set; }
        public string ExcludeRegularExpression { get; set; }
        public bool IncludeSubFolders { get; set; }
        public bool HasIfOlderThan { get; set; }
        /// <summary>
        /// Null unless the XML holds the element; HasIfOlderThan is a separate property that
        /// nothing here ties to this one.
        /// </summary>
        public DateTimeBinder IfOlderThan { get; set; }
        public bool HasIfNewerThan { get; set; }
        public DateTimeBinder IfNewerThan { get; set; }
        /// <summary>
        /// Created up front, so a document without this element still gives an object with every
        /// state at Ignore and AttributeFilter null.
        /// </summary>
        public AttributesBinder AttributesBinder { get; set; } = new AttributesBinder();
        public bool OverwriteIfExist { get; set; }
        public bool OverwriteIfAtDestination { get; set; }
        public bool OverwriteNewer { get; set; }
        public bool OverwriteReadOnly { get; set; }
        public bool OverwriteHidden { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public bool ResetArchiveFlag { get; set; }
        public string ResultDataset { get; set; }
        public string RPublicKeyRing { get; set; }
        public string RSecretKeyRing { get; set; }
        public bool UseNewFeatures { get; set; }
        public bool UseOldPackets { get; set; }
    }

    /// <summary>
    /// Recipient and Signer have the same two properties but are separate types, so XmlSerializer
    /// names their list items Recipient and Signer by default and the two lists do not take each
    /// other's items.
    /// </summary>
    public class Recipient
    {
        public string KeyId { get; set; }
        public string Password { get; set; }
    }

    public class Signer
    {
        public string KeyId { get; set; }
        public string Password { get; set; }
    }

    public class EncryptBinder : FileOptionsFilterBinder
    {
        public string RDestination { get; set; }
        public string AppendExtension { get; set; }
        /// <summary>
        /// Defaults to OpenPGP, the zero member, which Standard also names.
        /// </summary>
        public LegacyEncryptType EncryptionType { get; set; }
        public string Passphrase { get; set; }
        /// <summary>
        /// Starts as an empty list, so code reading it finds no recipients rather than null when
        /// the XML lists none.
        /// </summary>
        public List<Recipient> RecipientsCollection { get; set; } = new List<Recipient>();
        public string Email { get; set; }
        /// <summary>
        /// Defaults to AES256, OpenPGP algorithm number 9; this enum has no zero member, so without
        /// the initializer an absent element would leave an unnamed 0. Unlike PgpAlgo it also has
        /// Blowfish.
        /// </summary>
        public OpenPgpSymmetricAlgorithm OpenPgpSymmetricAlgorithm { get; set; } = OpenPgpSymmetricAlgorithm.AES256;
        /// <summary>
        /// No initializer, so an absent element means Uncompressed, the zero member.
        /// </summary>
        public OpenPgpCompressionAlgorithm CompressionAlgorithm { get; set; }
        public bool Armor { get; set; }
        public bool Compress { get; set; }
        public bool SelfExtractable { get; set; }
        public bool TAR { get; set; }
        /// <summary>
        /// A separate cipher choice from the PgpAlgo enum, also defaulting to AES256 (9) for the
        /// same zero-member reason.
        /// </summary>
        public PgpAlgo PgpSymmetricAlgorithm { get; set; } = PgpAlgo.AES256;
        /// <summary>
        /// The proprietary format's cipher; defaults to Rijndael, the first member.
        /// </summary>
        public Algo SymmetricAlgorithm { get; set; }
        public KeyContainerLevel KeyContainerLevel { get; set; }
        public string KeyContainerName { get; set; }
        public string PublicKeyFile { get; set; }
    }

    public class DecryptBinder : FileOptionsFilterBinder
    {
        public string RDestination { get; set; }
        public string RemoveExtension { get; set; }
        public LegacyEncryptType EncryptionType { get; set; }
        public string Passphrase { get; set; }
        public List<Recipient> RecipientsCollection { get; set; } = new List<Recipient>();
        public string Email { get; set; }
        public bool ExtractTARArchive { get; set; }
        public Algo SymmetricAlgorithm { get; set; }
        public KeyContainerLevel KeyContainerLevel { get; set; }
        public string KeyContainerName { get; set; }
        public string PrivateKeyFile { get; set; }
    }

    public class SignBinder : FileOptionsFilterBinder
    {
        public string RDestination { get; set; }
        public string AppendExtension { get; set; }
        /// <summary>
        /// Defaults to Attached, the zero member.
        /// </summary>
        public SignType SignType { get; set; }
        public List<Signer> SignersCollection { get; set; } = new List<Signer>();
        /// <summary>
        /// Defaults to SHA256, OpenPGP hash number 8; the lowest member, MD5, is 1, so without this
        /// initializer an absent element would leave the unnamed value 0.
        /// </summary>
        public OpenPgpHashAlgorithm HashAlgorithm { get; set; } = OpenPgpHashAlgorithm.SHA256;
        public OpenPgpCompressionAlgorithm CompressionAlgorithm { get; set; }
        public bool Armor { get; set; }
        public bool SelfExtractable { get; set; }
        public bool TAR { get; set; }
        public bool TextCompatibilityMode { get; set; }
    }

    public class VerifyBinder : FileOptionsFilterBinder
    {
        public string Destination { get; set; }
        public string RemoveExtension { get; set; }
        public SignType SignType { get; set; }
        public string RSignatureFile { get; set; }
        public List<Signer> SignersCollection { get; set; } = new List<Signer>();
        public bool AutoVerify { get; set; }
        public bool ExtractTARArchive { get; set; }
    }

    public class EncryptAndSignBinder : FileOptionsFilterBinder
    {
        public string RDestination { get; set; }
        public string AppendExtension { get; set; }
        public List<Recipient> RecipientsCollection { get; set; } = new List<Recipient>();
        public List<Signer> SignersCollection { get; set; } = new List<Signer>();
        public bool UsePassphrase { get; set; }
        public string Passphrase { get; set; }
        /// <summary>
        /// Without this initializer an absent element would leave 0, which names no ProtectionLevel
        /// member; Normal is the count byte 0x60.
        /// </summary>
        public ProtectionLevel ProtectionLevel { get; set; } = ProtectionLevel.Normal;
        /// <summary>
        /// Defaults to AES256 (9), as in EncryptBinder.
        /// </summary>
        public OpenPgpSymmetricAlgorithm SymmetricAlgorithm { get; set; } = OpenPgpSymmetricAlgorithm.AES256;
        /// <summary>
        /// Defaults to SHA256 (8), as in SignBinder.
        /// </summary>
        public OpenPgpHashAlgorithm HashAlgorithm { get; set; } = OpenPgpHashAlgorithm.SHA256;
        public OpenPgpCompressionAlgorithm CompressionAlgorithm { get; set; }
        public bool Armor { get; set; }
        public bool SelfExtractable { get; set; }
        public bool TAR { get; set; }
        public bool TextCompatibilityMode { get; set; }
        public bool InputText { get; set; }
    }

    public class DecryptAndVerifyBinder : FileOptionsFilterBinder
    {
        public string RDestination { get; set; }
        public string RemoveExtension { get; set; }
        public string Passphrase { get; set; }
        public List<Recipient> RecipientsCollection { get; set; } = new List<Recipient>();
        public List<Signer> SignersCollection { get; set; } = new List<Signer>();
        public bool AutoVerify { get; set; }
        public bool ExtractTARArchive { get; set; }
    }
}
