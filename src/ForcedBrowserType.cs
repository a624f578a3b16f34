namespace Torderel.Cloud.Authentication
{
    /// <summary>
    /// Enum ForcedBrowserType
    /// </summary>
    public enum ForcedBrowserType
    {
        /// <summary>
        /// No Forced Browser type defined
        /// </summary>
        None,
        /// <summary>
        /// The SytemBrowserType
        /// </summary>
        SystemBrowser,
        /// <summary>
        /// The CustomBrowserType
        /// </summary>
        CustomBrowser
    }
}
