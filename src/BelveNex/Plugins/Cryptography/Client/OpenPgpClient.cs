using System;
using BelveNex.Plugins.Cryptography.Constructs;
using BelveNex.Plugins.Cryptography.Dataset;

namespace BelveNex.Plugins.Cryptography.Client
{
    public class OpenPgpClient
    {
        public void Encrypt(EncryptConstruct construct) { throw new NotImplementedException(); }
        public void Decrypt(DecryptConstruct construct) { throw new NotImplementedException(); }
        public void Sign(SignConstruct construct) { throw new NotImplementedException(); }
        public VerifyDataset Verify(VerifyConstruct construct) { throw new NotImplementedException(); }
        public void EncryptAndSign(EncryptAndSignConstruct construct) { throw new NotImplementedException(); }
        public VerifyDataset DecryptAndSign(DecryptAndVerifyConstruct construct) { throw new NotImplementedException(); }
    }
}
