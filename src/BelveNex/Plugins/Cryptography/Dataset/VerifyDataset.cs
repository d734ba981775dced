using BelveNex.Plugins.Cryptography.Actions;

namespace BelveNex.Plugins.Cryptography.Dataset
{
    /// <summary>
    /// The outcome of a signature check. Signature is the signing key's id and user id; Validity
    /// is Valid, Invalid (content changed) or KeyNotFound.
    /// </summary>
    public class VerifyDataset
    {
        public string Source;
        public string Destination;
        public string SignatureFile;
        public SignType SignType;
        public string Signature;
        public string Validity;
    }
}
