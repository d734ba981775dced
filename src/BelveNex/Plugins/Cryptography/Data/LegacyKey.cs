namespace BelveNex.Plugins.Cryptography.Data
{
    /// <summary>A key named by a step: a hex key id or text of its user id, and its password.</summary>
    public class LegacyKey
    {
        public string KeyId;
        public string Password;
    }
}
