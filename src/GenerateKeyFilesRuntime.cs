/*
 * Exports the RSA key pair of an existing named key container to two XML files. The container must
 * exist at the chosen level, or the step throws KeyContainerNotExist. The key is then opened
 * through the CSP with the same name, level and signature key number, and its private and public
 * forms are written to the binder's paths.
 */
using System;
using System.IO;
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Types;
using BelveNex.Plugins.Runtime;
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Cryptography.Actions;
using BelveNex.Utilities.v10.KeyContainer;
using BelveNex.Plugins.Cryptography.Activities.Cryptography;
using AR = BelveNex.Resources.Plugins.Cryptography.R;
using System.Security.Cryptography;

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    [ActivityRuntime(Executes = typeof(GenerateKeyFilesActivity))]
    public class GenerateKeyFilesRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as GenerateKeyFilesBinder;
            #region initialize
            string _keyContainerName = binder.RKeyContainerName;
            ContainerLevel containerLevel;
            if (binder.KeyContainerLevel == KeyContainerLevel.Machine)
                containerLevel = ContainerLevel.Machine;
            else
                containerLevel = ContainerLevel.User;

            // check if key container exists
            if (!ContainerManager.KeyContainerExists(_keyContainerName, containerLevel))
                throw new ActivityException(CryptographyErrors.KeyContainerNotExist, AR.ErrorKeyContainerNotExist_f, _keyContainerName, containerLevel);

            string _publicKeyFile = binder.RPublicKeyFile;
            string _privateKeyFile = binder.RPrivateKeyFile;
            #endregion

            /*progress update*/this.Progress = 30;

            this.Log(AR.ActivityRunningCryptographyGenerateKeyFiles, _keyContainerName, binder.KeyContainerLevel, _privateKeyFile, _publicKeyFile);

            /*progress update*/this.Progress = 60;

            // These provider settings repeat the ones used by the create step, so the same
            // container and key number are opened.
            CspParameters cspParams = new CspParameters(1 /* PROV_RSA_FULL */);
            if (binder.KeyContainerLevel == KeyContainerLevel.Machine)
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParams.KeyContainerName = _keyContainerName;
            cspParams.KeyNumber = (int)KeyNumber.Signature;

            // generate key
            using (var rsa = new RSACryptoServiceProvider(cspParams))
            {
                // generate keys
                String privateKey = rsa.ToXmlString(true);
                // ToXmlString(true) includes the private parameters, while false gives only the
                // modulus and exponent, so only the private key file holds secret material.
                String publicKey = rsa.ToXmlString(false);

                // write keys to files
                using (var privateKeyWriter = new StreamWriter(_privateKeyFile, false))
                    privateKeyWriter.Write(privateKey);

                // Both writers overwrite existing files. The private key file is written first, so
                // a failure there leaves the public file unwritten.
                using (var publicKeyWriter = new StreamWriter(_publicKeyFile, false))
                    publicKeyWriter.Write(publicKey);
            }

            /*progress update*/this.Progress = 90;
        }
    }
}
