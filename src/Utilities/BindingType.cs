namespace Zentevik.EvvaVex.Private.Connectivity.Utilities
{
    /// <summary>
    /// This type specifies the binding (transport protocol type) for the WCF service.
    /// A net.tcp binding will lead to a NetTcpBinding.
    /// A http binding will lead to a WSHttpbinding.
    /// </summary>
    public sealed class BindingType
    {
        /// <summary>
        /// Specifies that a NetTcpBinding should be used.
        /// </summary>
        public const string NetTcp = "net.tcp";

        /// <summary>
        /// Specifies that a WSHttpBinding should be used.
        /// </summary>
        public const string Http = "http";
    }
}
