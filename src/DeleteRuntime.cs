/*
 * Deletes a named RSA key container at machine or user level. It first checks that the container
 * exists, so a missing container is reported as KeyContainerNotExist with its name and level.
 * Progress moves through 30, 60 and 90 around the log and the delete.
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

namespace BelveNex.Plugins.Cryptography.Runtime.Activities.Cryptography
{
    [ActivityRuntime(Executes = typeof(DeleteActivity))]
    public class DeleteRuntime : ActivityRuntime
    {
        protected override void ExecuteStep(ExecuteArgs args)
        {
            var binder = args.Binder as DeleteBinder;
            #region initialize
            string _keyContainerName = binder.RKeyContainerName;
            // Any level other than KeyContainerLevel.Machine maps to User, and the same level is
            // used for both the existence check and the delete.
            ContainerLevel containerLevel;
            if (binder.KeyContainerLevel == KeyContainerLevel.Machine)
                containerLevel = ContainerLevel.Machine;
            else
                containerLevel = ContainerLevel.User;

            // check if key container exists
            if (!ContainerManager.KeyContainerExists(_keyContainerName, containerLevel))
                throw new ActivityException(CryptographyErrors.KeyContainerNotExist, AR.ErrorKeyContainerNotExist_f, _keyContainerName, containerLevel);
            #endregion

            /*progress update*/this.Progress = 30;

            // The log entry is written before deleting, so a failing delete still leaves a record
            // of which container was targeted.
            this.Log(AR.ActivityRunningCryptographyDelete, _keyContainerName, binder.KeyContainerLevel);

            /*progress update*/this.Progress = 60;

            // delete key container
            ContainerManager.DeleteKeyContainer(_keyContainerName, containerLevel);

            /*progress update*/this.Progress = 90;
        }
    }
}
