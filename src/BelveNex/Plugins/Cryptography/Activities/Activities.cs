/*
 * Binds each cryptography step's settings class to an activity type by closing the generic
 * Activity over that binder. The classes add no members, so each one's behaviour is whatever
 * Activity<T> gives for its binder.
 */
using BelveNex.Plugins.Cryptography.Binders.Cryptography;
using BelveNex.Plugins.Types;

namespace BelveNex.Plugins.Cryptography.Activities.Cryptography
{
    public class CreateActivity : Activity<CreateBinder> { }

    public class DeleteActivity : Activity<DeleteBinder> { }

    public class GenerateKeyFilesActivity : Activity<GenerateKeyFilesBinder> { }

    public class EncryptActivity : Activity<EncryptBinder> { }

    public class DecryptActivity : Activity<DecryptBinder> { }

    public class SignActivity : Activity<SignBinder> { }

    public class VerifyActivity : Activity<VerifyBinder> { }

    public class EncryptAndSignActivity : Activity<EncryptAndSignBinder> { }

    public class DecryptAndVerifyActivity : Activity<DecryptAndVerifyBinder> { }
}
