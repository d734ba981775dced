namespace BelveNex.Plugins.Cryptography
{
    /// <summary>
    /// Defines the cryptography plug-in for the host: its assembly holds the activities, each tied
    /// to its binder.
    /// </summary>
    public class CryptographyPlugin
    {
    }
}
