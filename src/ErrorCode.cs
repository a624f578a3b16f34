namespace Torderel.Cloud.Authentication
{
    /// <summary>
    /// Enum ErrorCode
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// The installed MS Edge cannot be found in the registry or on disk
        /// </summary>
        DCA00047
    }
}
