/*
 * Values are given to ActivityException, which takes any Enum as its Code and runs string.Format
 * on the message only when arguments are passed.
 */
namespace BelveNex.Plugins.Cryptography
{
    /// <summary>The error codes the runtimes raise.</summary>
    public enum CryptographyErrors
    {
        /// <summary>
        /// Being first, Unexpected is the value 0, so a field of this type that is left unset reads
        /// as Unexpected.
        /// </summary>
        Unexpected,
        CryptographyFailed,
        ErrorFailed,
        KeyContainerAlreadyExist,
        KeyContainerNotExist,
        ContainerNotExist,
        FilesNotFound,
        ErrorFilesNotFound,
        PublicKeyRingFileNotExist,
        PublicKeyRingFileNotFound,
        ErrorPublicKeyRingFileNotExist,
        SecretKeyRingFileNotExist,
        SecretKeyRingFileNotFound,
        ErrorSecretKeyRingFileNotExist,
        ErrorFileAlreadyExist,
        ErrorFileNotExistAtDestination,
        ErrorFileNewerThanSource,
        PGPNotInstalled,
        EncryptFailed,
        DecryptFailed,
        ErrorDecryptAndVerifyFailed,
        KeyNotFound,
        KeyNotFoundOnly,
        InvalidData,
        ErrorInvalidData
    }
}
