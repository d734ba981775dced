/*
 * Creates a new RSA key container at machine or user level. The binder's level is mapped to a
 * ContainerLevel, and if a container with that name already exists the step throws
 * KeyContainerAlreadyExist. Only after that check is a signature key of the requested size
 * generated and kept in the named container. Progress moves through 30, 60 and 90 as the check,
 * the log and the key creation finish.
 */
using System;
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
    [ActivityRuntime(Executes = typeof(CreateActivity))]
    public class CreateRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as CreateBinder;
            #region initialize
            string _keyContainerName = binder.RKeyContainerName;
            int _keySize = binder.RKeySize;
            // Any level other than KeyContainerLevel.Machine maps to the user store.
            ContainerLevel containerLevel;
            if (binder.KeyContainerLevel == KeyContainerLevel.Machine)
                containerLevel = ContainerLevel.Machine;
            else
                containerLevel = ContainerLevel.User;

            // check if key container is already exist
            if (ContainerManager.KeyContainerExists(_keyContainerName, containerLevel))
                throw new ActivityException(CryptographyErrors.KeyContainerAlreadyExist, AR.ErrorKeyContainerAlreadyExist_f, _keyContainerName, containerLevel);
            #endregion

            /*progress update*/this.Progress = 30;

            this.Log(AR.ActivityRunningCryptographyCreate, _keyContainerName, binder.KeyContainerLevel);

            /*progress update*/this.Progress = 60;

            // generate key
            CspParameters cspParams = new CspParameters(1 /* PROV_RSA_FULL */);
            // Without UseMachineKeyStore the provider uses the current user's key store, which
            // matches the User level checked above.
            if (binder.KeyContainerLevel == KeyContainerLevel.Machine)
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            cspParams.KeyContainerName = _keyContainerName;
            cspParams.KeyNumber = (int)KeyNumber.Signature;

            // A named container's key is made and stored when the provider is first used, so the
            // key is asked to persist in the key store.
            using (var rsa = new RSACryptoServiceProvider(_keySize, cspParams))
            {
                // Setting this before the using block ends keeps the key in the container when the
                // provider is disposed. Because of the earlier existence check, the constructor
                // makes a fresh key of _keySize bits rather than opening an existing one.
                rsa.PersistKeyInCsp = true;
            }

            /*progress update*/this.Progress = 90;
        }
    }
}
