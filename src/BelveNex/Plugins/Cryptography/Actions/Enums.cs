namespace BelveNex.Plugins.Cryptography.Actions
{
    /// <summary>
    /// The encryption types. Encrypting uses the first seven names; decrypting names the same
    /// formats by the aliases, and Proprietary there means the proprietary passphrase format.
    /// </summary>
    public enum LegacyEncryptType
    {
        OpenPGP,
        Proprietary,
        Classic,
        MicrosoftPGP,
        MicrosoftPGPClassic,
        ProprietaryPassPhrase,
        ProprietaryKey,
        Standard = OpenPGP,
        Advanced = MicrosoftPGP,
        Conventional = MicrosoftPGPClassic,
        KeyContainer = ProprietaryKey
    }

    public enum KeyContainerLevel
    {
        User,
        Machine,
        LocalMachine = Machine
    }

    public enum SignType
    {
        Attached,
        Detached
    }

    /// <summary>The ciphers of the proprietary format.</summary>
    public enum Algo
    {
        Rijndael,
        TripleDES,
        DES,
        RC2
    }

    /// <summary>The PGP toolkit's ciphers; each value is the OpenPGP algorithm number.</summary>
    public enum PgpAlgo
    {
        IDEA = 1,
        TripleDES = 2,
        CAST5 = 3,
        AES128 = 7,
        AES192 = 8,
        AES256 = 9,
        Twofish = 10
    }

    /// <summary>OpenPGP symmetric ciphers; each value is the OpenPGP algorithm number.</summary>
    public enum OpenPgpSymmetricAlgorithm
    {
        IDEA = 1,
        TripleDES = 2,
        CAST5 = 3,
        Blowfish = 4,
        AES128 = 7,
        AES192 = 8,
        AES256 = 9,
        Twofish = 10
    }

    /// <summary>OpenPGP hash algorithms; each value is the OpenPGP algorithm number.</summary>
    public enum OpenPgpHashAlgorithm
    {
        MD5 = 1,
        SHA1 = 2,
        RIPEMD160 = 3,
        SHA256 = 8,
        SHA384 = 9,
        SHA512 = 10,
        SHA224 = 11
    }

    /// <summary>OpenPGP compression; each value is the OpenPGP algorithm number.</summary>
    public enum OpenPgpCompressionAlgorithm
    {
        Uncompressed = 0,
        Zip = 1,
        ZLib = 2,
        BZip2 = 3
    }

    /// <summary>How hard the passphrase's key derivation is: the OpenPGP S2K count byte.</summary>
    public enum ProtectionLevel
    {
        Low = 0x10,
        Normal = 0x60,
        High = 0xC0,
        Maximum = 0xFF
    }

    /// <summary>How an attribute narrows the file selection.</summary>
    public enum AttributeState
    {
        Ignore = 0,
        Set = 1,
        NotSet = 2
    }
}
