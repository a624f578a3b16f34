namespace Torderel.Cloud.Authentication
{
    /// <summary>
    /// Enum DefaultBrowserType
    /// </summary>
    public enum DefaultBrowserType
    {
        /// <summary>
        /// The Internet Explorer
        /// </summary>
        InternetExplorer,
        /// <summary>
        /// The Microsoft Edge (Chromium)
        /// </summary>
        EdgeChromium,
        /// <summary>
        /// The Google Chrome
        /// </summary>
        Chrome,
        /// <summary>
        /// The NotSupportedDefaultBrowser - the Default-Appliaction to open https URLs cannot be detected => use MS-Edge
        /// </summary>
        NotSupportedDefaultBrowserSoUseMSEdge
    }
}
