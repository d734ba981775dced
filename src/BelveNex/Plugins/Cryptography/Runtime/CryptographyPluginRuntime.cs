/*
 * Provides the COM-visible runtime entry point for the cryptography plugin, tying the runtime base
 * class to its defining plugin type.
 */
using BelveNex.Plugins.Cryptography;
using BelveNex.Plugins.Runtime;
using System.Runtime.InteropServices;

namespace BelveNex.Plugins.Cryptography.Runtime
{
    [Guid("8EE6CA22-4861-4B01-889C-DED2215D8B8C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Plugin(DefinedBy = typeof(CryptographyPlugin))]
    public class CryptographyPluginRuntime : AmRuntime
    {
    }
}
