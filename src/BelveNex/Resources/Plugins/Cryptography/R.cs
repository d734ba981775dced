/*
 * Messages the cryptography steps log or put in errors; ActivityRuntime.Log and ActivityException
 * fill the {n} placeholders with string.Format, and use the text unchanged when no arguments are
 * given.
 */
namespace BelveNex.Resources.Plugins.Cryptography
{
    /// <summary>The plug-in's strings. Names ending in _f, and those given arguments, are formats.</summary>
    public static class R
    {
        /// <summary>
        /// {0} is the container name and {1} its level, here, in the next line and in the two
        /// key-container errors.
        /// </summary>
        public const string ActivityRunningCryptographyCreate = "Creating key container '{0}' at {1} level.";
        public const string ActivityRunningCryptographyDelete = "Deleting key container '{0}' at {1} level.";
        /// <summary>
        /// Four arguments in order: container, level, private key file, public key file.
        /// </summary>
        public const string ActivityRunningCryptographyGenerateKeyFiles = "Writing the keys of container '{0}' at {1} level to '{2}' (private) and '{3}' (public).";
        /// <summary>
        /// Each _Total text takes a file count; the line after it takes a source path and a
        /// destination path.
        /// </summary>
        public const string ActivityRunningCryptographyEncryptTotal = "Encrypting {0} file(s).";
        public const string ActivityRunningCryptographyEncrypt = "Encrypting '{0}' to '{1}'.";
        public const string ActivityRunningCryptographyDecryptTotal = "Decrypting {0} file(s).";
        public const string ActivityRunningCryptographyDecrypt = "Decrypting '{0}' to '{1}'.";
        public const string ActivityRunningCryptographySignTotal = "Signing {0} file(s).";
        public const string ActivityRunningCryptographySign = "Signing '{0}' to '{1}'.";
        public const string ActivityRunningCryptographyVerifyTotal = "Verifying {0} file(s).";
        public const string ActivityRunningCryptographyVerify = "Verifying '{0}' to '{1}'.";
        /// <summary>
        /// Here {1} is the detached signature file, not a destination.
        /// </summary>
        public const string ActivityRunningCryptographyVerifyDetached = "Verifying '{0}' with signature '{1}'.";
        public const string ActivityRunningCryptographyEncryptAndSignTotal = "Encrypting and signing {0} file(s).";
        public const string ActivityRunningCryptographyEncryptAndSign = "Encrypting and signing '{0}' to '{1}'.";
        public const string ActivityRunningCryptographyDecryptAndVerifyTotal = "Decrypting and verifying {0} file(s).";
        public const string ActivityRunningCryptographyDecryptAndVerify = "Decrypting and verifying '{0}' to '{1}'.";
        public const string ErrorKeyContainerAlreadyExist_f = "Key container '{0}' already exists at {1} level.";
        public const string ErrorKeyContainerNotExist_f = "Key container '{0}' does not exist at {1} level.";
        public const string ErrorFilesNotFound = "No files were found.";
        /// <summary>
        /// This text and the next hold {0}, so they need a path argument though their names lack
        /// _f.
        /// </summary>
        public const string ErrorPublicKeyRingFileNotExist = "Public keyring file '{0}' does not exist.";
        public const string ErrorSecretKeyRingFileNotExist = "Secret keyring file '{0}' does not exist.";
        public const string ErrorFileAlreadyExist_f = "File '{0}' already exists.";
        public const string ErrorFileNotExistAtDestination_f = "File '{0}' does not exist at the destination.";
        public const string ErrorFileNewerThanSource_f = "File '{0}' is not older than its source.";
        /// <summary>
        /// In these four failure formats, {0} is the reason text that follows the colon.
        /// </summary>
        public const string ErrorCryptographyFailed_f = "Cryptography failed: {0}";
        public const string ErrorEncryptFailed_f = "Encryption failed: {0}";
        public const string ErrorDecryptFailed_f = "Decryption failed: {0}";
        /// <summary>
        /// No placeholder: string.Format on it returns the same text, so passing arguments changes
        /// nothing.
        /// </summary>
        public const string ErrorDecryptFailedPass = "Decryption failed: the passphrase may be wrong.";
        public const string ErrorDecryptAndVerifyFailed_f = "Decryption and verification failed: {0}";
        /// <summary>
        /// None of the texts from here to the end takes an argument.
        /// </summary>
        public const string ErrorInvalidData = "The file is not valid encrypted data.";
        public const string ErrorKeyNotFound = "No key was found to decrypt the file.";
        public const string ErrorKeyNotFoundOnly = "A recipient's key was not found.";
        public const string ErrorPGPNotInstalled = "The PGP toolkit is not installed.";
    }
}
