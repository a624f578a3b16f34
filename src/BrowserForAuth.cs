/*
 * Works out which browser should open an authentication URL, and then starts it. A forced command
 * line, read from a per-user registry value, wins if it is usable: "<SystemBrowser>" hands the
 * bare URL to the shell, and a command line naming an .exe with a %1 placeholder is split into an
 * executable and its arguments. Otherwise the user's https handler is found from its ProgId and
 * that ProgId's open command. Each registry read and each classification is computed on first
 * access and kept in static fields for the rest of the process, so later registry changes go
 * unseen. StartBrowser joins GetPathWithUrl and GetArgsWithUrl into one process start, then passes
 * the process to BrowserHelper so its window is brought forward on a background task.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace Torderel.Cloud.Authentication
{
    public static class BrowserForAuth
    {
        /// <summary>
        /// Null means not read yet. GetForcedBrowserCommandLineFromRegistry never returns null, so
        /// after the first read this holds text, which is empty when the value is missing or
        /// unreadable.
        /// </summary>
        private static string forcedBrowserCommandLine = null;
        private static string defaultBrowserCommandLine = null;
        /// <summary>
        /// Filled on the first Path access and never reset.
        /// </summary>
        private static string path = null;
        /// <summary>
        /// The same key holds both the forced command line value and the MonitorBrowser value.
        /// </summary>
        private static string regKeyName = @"HKEY_CURRENT_USER\Software\DATEVeG\Components\B0001509";
        private static string regMonitorBrowserValueName = "MonitorBrowser";
        private static ForcedBrowserType myForcedBrowserType;
        private static DefaultBrowserType myDefaultBrowserType;
        /// <summary>
        /// Enum fields start as their first member, which cannot mean "unset", so these flags
        /// record whether the matching classification has been computed.
        /// </summary>
        private static bool forcedBrowserTypeInitialized = false;
        private static bool defaultBrowserTypeInitialized = false;
        /// <summary>
        /// Nullable so that "not yet evaluated" stays separate from a computed false.
        /// </summary>
        private static bool? validForcedBrowserCommandLine = null;
        private static bool? monitorBrowser = null;
        /// <summary>
        /// Used as the last folder segment of the Chromium user-data directory built in
        /// GetArgsWithUrl.
        /// </summary>
        public const string BrowserIdentifier = "16101983";

        public static bool ValidForcedBrowserCommandLine
        {
            get
            {
                if (validForcedBrowserCommandLine.HasValue == false)
                {
                    // Example: "C:\b\x.exe --a %1" passes, "C:\b\x.exe --a" fails for lack of %1,
                    // and an empty value fails every test.
                    if (
                            (ForcedBrowserCommandLine.ToLowerInvariant().Contains(".exe ") && ForcedBrowserCommandLine.Contains("%1"))
                            || (ForcedBrowserCommandLine.ToLowerInvariant().Contains(".exe\" ") && ForcedBrowserCommandLine.Contains("%1"))
                            || (String.Compare(ForcedBrowserCommandLine, "<SystemBrowser>", StringComparison.InvariantCultureIgnoreCase) == 0)
                            || (String.Compare(ForcedBrowserCommandLine, "<Edge>", StringComparison.InvariantCultureIgnoreCase) == 0)
                        )
                    {
                        validForcedBrowserCommandLine = true;
                    }
                    else
                    {
                        validForcedBrowserCommandLine = false;
                    }
                }
                return validForcedBrowserCommandLine.Value;
            }
        }

        /// <summary>
        /// for specific tests this is a readonly property
        /// </summary>
        public static string ForcedBrowserCommandLine
        {
            get
            {
                if (forcedBrowserCommandLine == null)
                {
                    forcedBrowserCommandLine = GetForcedBrowserCommandLineFromRegistry();
                }
                return forcedBrowserCommandLine;
            }
        }
        /// <summary>
        /// for specific tests this is a readonly property
        /// </summary>
        public static string DefaultBrowserCommandLine
        {
            get
            {
                if (defaultBrowserCommandLine == null)
                {
                    defaultBrowserCommandLine = GetDefaultBrowserCommandLineFromRegistry();
                }
                return defaultBrowserCommandLine;
            }
        }
        /// <summary>
        /// for specific tests this is a readonly property
        /// </summary>
        public static ForcedBrowserType MyForcedBrowserType
        {
            get
            {
                if (forcedBrowserTypeInitialized == false)
                {
                    // SystemBrowser is tested first and compared as a whole string. Any other text
                    // that is not an .exe command line with %1, including an empty value, yields
                    // None, so the default browser is used.
                    if (String.Compare(ForcedBrowserCommandLine, "<SystemBrowser>", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        myForcedBrowserType = ForcedBrowserType.SystemBrowser;
                    }
                    else if ((ForcedBrowserCommandLine.ToLowerInvariant().Contains(".exe ") || ForcedBrowserCommandLine.ToLowerInvariant().Contains(".exe\" ")) && ForcedBrowserCommandLine.Contains("%1"))
                    {
                        myForcedBrowserType = ForcedBrowserType.CustomBrowser;
                    }
                    else
                    {
                        myForcedBrowserType = ForcedBrowserType.None;
                    }
                    forcedBrowserTypeInitialized = true;
                }
                return myForcedBrowserType;
            }
        }
        /// <summary>
        /// for specific tests this is a readonly property
        /// </summary>
        public static DefaultBrowserType MyDefaultBrowserType
        {
            get
            {
                if (defaultBrowserTypeInitialized == false)
                {
                    // Example ProgIds: "IE.HTTP" becomes InternetExplorer, "ChromeHTML" becomes
                    // Chrome and "MSEdgeHTM" becomes EdgeChromium. An empty ProgId, from a missing
                    // key or a read error, falls through to NotSupportedDefaultBrowserSoUseMSEdge.
                    var defaultBrowserProgId = GetDefaultBrowserProgIdFromRegistry().ToLowerInvariant();
                    // The order matters. A ProgId holding both "chrome" and "msedge" is classified
                    // as Chrome.
                    if (defaultBrowserProgId.StartsWith("ie.http"))
                    {
                        myDefaultBrowserType = DefaultBrowserType.InternetExplorer;
                    }
                    else if (defaultBrowserProgId.Contains("chrome"))
                    {
                        myDefaultBrowserType = DefaultBrowserType.Chrome;
                    }
                    else if (defaultBrowserProgId.Contains("msedge"))
                    {
                        myDefaultBrowserType = DefaultBrowserType.EdgeChromium;
                    }
                    else
                    {
                        myDefaultBrowserType = DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge;
                    }
                    defaultBrowserTypeInitialized = true;
                }
                return myDefaultBrowserType;
            }
        }

        public static bool BrowserOpensNewWindow()
        {
            switch (MyForcedBrowserType)
            {
                case ForcedBrowserType.SystemBrowser:
                    return false;
                case ForcedBrowserType.CustomBrowser:
                    // This reads the field directly. That works because MyForcedBrowserType has
                    // already filled it through the ForcedBrowserCommandLine property. The
                    // single-dash "-new-window" checks below also match "--new-window".
                    if (forcedBrowserCommandLine.ToLower().Contains(@"chrome.exe") && forcedBrowserCommandLine.ToLower().Contains("--new-window"))
                    {
                        return true;
                    }
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"firefox.exe") && forcedBrowserCommandLine.ToLower().Contains("-new-window"))
                    {
                        return true;
                    }
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"msedge.exe") && forcedBrowserCommandLine.ToLower().Contains("-new-window"))
                    {
                        return true;
                    }
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"iexplore.exe") && forcedBrowserCommandLine.ToLower().Contains("-noframemerging"))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                default:
                    // The default browser is always started with "--new-window" or
                    // "-noframemerging" added by GetArgsWithUrl, so every named type reports true.
                    switch (MyDefaultBrowserType)
                    {
                        case DefaultBrowserType.Chrome:
                        case DefaultBrowserType.EdgeChromium:
                        case DefaultBrowserType.InternetExplorer:
                        case DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge:
                            return true;
                        // Reached only by a value outside the four named DefaultBrowserType
                        // members.
                        default:
                            return false;
                    }
            }
        }


        /// <summary>
        /// Wird von der GetBrowserAsync-Implementierung für Chromium-Edge Browser verwendet, da der ProcessName auch der Startname des Prozesses seie muss.
        /// Der Startname des gestarteten ChromiumEdge ist aber msedge.exe. Der ProcessName kann jedoch auch wroting.tmp sein.
        /// </summary>
        public static string GetProcessName()
        {
            // Returns a process name without ".exe". For example, a forced "C:\p\firefox.exe
            // -new-window %1" gives "firefox", and any unknown executable gives an empty string.
            switch (MyForcedBrowserType)
            {
                case ForcedBrowserType.SystemBrowser:
                    // The shell picks the handler, so no process name can be known here.
                    return string.Empty;
                case ForcedBrowserType.CustomBrowser:
                    if (forcedBrowserCommandLine.ToLower().Contains(@"chrome.exe"))
                        return "chrome";
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"firefox.exe"))
                        return "firefox";
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"msedge.exe"))
                        return "msedge";
                    else if (forcedBrowserCommandLine.ToLower().Contains(@"iexplore.exe"))
                        return "iexplore";
                    else
                        return string.Empty;
                default:
                    switch (MyDefaultBrowserType)
                    {
                        case DefaultBrowserType.InternetExplorer:
                            return "iexplore";
                        case DefaultBrowserType.Chrome:
                            return "chrome";
                        case DefaultBrowserType.EdgeChromium:
                        case DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge:
                            return "msedge";
                        default:
                            return string.Empty;
                    }
            }
        }


        /// <summary>
        /// for specific tests this is a readonly property
        /// </summary>
        public static string Path
        {
            get
            {
                if (path == null)
                {
                    // Every ForcedBrowserType member is handled, so path is not null after this
                    // switch.
                    switch (MyForcedBrowserType)
                    {
                        case ForcedBrowserType.SystemBrowser:
                            // This is the literal placeholder, not a URL. GetPathWithUrl returns
                            // the URL itself for this case instead of using Path.
                            path = @"%1";
                            break;
                        case ForcedBrowserType.CustomBrowser:
                            // Adding 4 keeps ".exe" and drops the following space. Example:
                            // "C:\b\x.exe --a %1" gives "C:\b\x.exe". Without ".exe " the quoted form
                            // "\"C:\b c\x.exe\" --a %1" gives "C:\b c\x.exe", its quotes trimmed.
                            int indexOfExe = ForcedBrowserCommandLine.IndexOf(".exe ", StringComparison.InvariantCultureIgnoreCase) + 4;
                            // 3 is what IndexOf returning -1 becomes after adding 4.
                            if (indexOfExe == 3)
                                indexOfExe = ForcedBrowserCommandLine.IndexOf(".exe\" ", StringComparison.InvariantCultureIgnoreCase) + 5;
                            path = ForcedBrowserCommandLine.Substring(0, indexOfExe).Trim('"');
                            break;
                        // A CustomBrowser needs no further check here, because MyForcedBrowserType
                        // already guaranteed that ".exe " or ".exe\" " is present, so neither
                        // IndexOf above returns -1 when it is used.
                        case ForcedBrowserType.None:
                            // For None this is the whole default command line, arguments included.
                            // GetPathWithUrl does its own split for the default browser and does
                            // not use this value.
                            path = DefaultBrowserCommandLine;
                            break;
                    }
                }
                return path;
            }
        }
        private static string getDefaultBrowserProgIdFromRegistry = null;
        private static string GetDefaultBrowserProgIdFromRegistry()
        {
            // The result is cached whether the read succeeded or not, so a failed read is not
            // retried.
            if (getDefaultBrowserProgIdFromRegistry != null)
                return getDefaultBrowserProgIdFromRegistry;
            var keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
            var valueName = "ProgId";
            try
            {
                // Registry.GetValue returns null when the key does not exist, and the supplied
                // empty default when only the value is missing.
                object result = Registry.GetValue(keyName, valueName, string.Empty);
                if (result == null)
                {
                    getDefaultBrowserProgIdFromRegistry = string.Empty;
                    return getDefaultBrowserProgIdFromRegistry;
                }
                getDefaultBrowserProgIdFromRegistry = result.ToString();
                return getDefaultBrowserProgIdFromRegistry;
            }
            catch (System.Security.SecurityException)
            {
                // Read errors are treated like a missing association, which makes the type
                // NotSupportedDefaultBrowserSoUseMSEdge.
                getDefaultBrowserProgIdFromRegistry = string.Empty;
                return getDefaultBrowserProgIdFromRegistry;
            }
            catch (System.IO.IOException)
            {
                getDefaultBrowserProgIdFromRegistry = string.Empty;
                return getDefaultBrowserProgIdFromRegistry;
            }
        }

        private static string getDefaultBrowserCommandLineFromRegistry = null;
        private static string GetDefaultBrowserCommandLineFromRegistry()
        {
            if (getDefaultBrowserCommandLineFromRegistry != null)
                return getDefaultBrowserCommandLineFromRegistry;
            // An unsupported or undetectable browser skips the lookup and uses a fixed Edge
            // command line.
            if (MyDefaultBrowserType == DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge)
            {
                getDefaultBrowserCommandLineFromRegistry = "msedge.exe %1";
                return getDefaultBrowserCommandLineFromRegistry;
            }
            // This is reached only when the ProgId was classified as IE, Chrome or Edge, so the
            // ProgId here is non-empty.
            var keyName = @"HKEY_CLASSES_ROOT\" + GetDefaultBrowserProgIdFromRegistry() + @"\shell\open\command";
            // An empty value name reads the key's default value, which holds the open command.
            var valueName = "";
            try
            {
                // If the key exists but has no default value, the empty string is cached.
                // GetPathWithUrl then finds no ".exe" and falls back to GetMsEdgePathWithExe.
                object result = Registry.GetValue(keyName, valueName, string.Empty);
                if (result == null)
                {
                    getDefaultBrowserCommandLineFromRegistry = "msedge.exe %1";
                    return getDefaultBrowserCommandLineFromRegistry;
                }
                getDefaultBrowserCommandLineFromRegistry = result.ToString();
                return getDefaultBrowserCommandLineFromRegistry;
            }
            catch (System.Security.SecurityException)
            {
                getDefaultBrowserCommandLineFromRegistry = "msedge.exe %1";
                return getDefaultBrowserCommandLineFromRegistry;
            }
            catch (System.IO.IOException)
            {
                getDefaultBrowserCommandLineFromRegistry = "msedge.exe %1";
                return getDefaultBrowserCommandLineFromRegistry;
            }
        }

        /// <summary>
        /// This method does no caching. The ForcedBrowserCommandLine property stores its result.
        /// </summary>
        private static string GetForcedBrowserCommandLineFromRegistry()
        {
            var valueName = "BrowserCommandLine";
            try
            {
                object result = Registry.GetValue(regKeyName, valueName, string.Empty);
                // A missing key (null) and a missing value (the empty default) both become an
                // empty string, which classifies as ForcedBrowserType.None.
                return result == null ? string.Empty : result.ToString();
            }
            catch (System.Security.SecurityException)
            {
                return string.Empty;
            }
            catch (System.IO.IOException)
            {
                return string.Empty;
            }
        }

        internal static bool MonitorBrowser
        {
            get
            {
                if (monitorBrowser.HasValue == false)
                {
                    try
                    {
                        object result = Registry.GetValue(regKeyName, regMonitorBrowserValueName, string.Empty);
                        string valueFromRegistry = result == null ? string.Empty : result.ToString();
                        // The match is a case-insensitive substring test. "False" or "false "
                        // turns monitoring off, while "0", an empty value or a missing value
                        // leaves it on.
                        if (valueFromRegistry.ToLower().Contains("false"))
                        {
                            monitorBrowser = false;
                        }
                        else
                        {
                            monitorBrowser = true;
                        }
                    }
                    catch (System.Security.SecurityException)
                    {
                        // Monitoring stays on when the setting cannot be read.
                        monitorBrowser = true;
                    }
                    catch (System.IO.IOException)
                    {
                        monitorBrowser = true;
                    }
                }
                return monitorBrowser.Value;
            }
        }

        public static void StartBrowser(string url)
        {
            // Uses shell execution and discards the returned Process.
            StartBrowser(url, true);
        }

        /// <summary>
        /// creates a <see cref="ProcessStartInfo"/> with the given parameter, starts this process with <see cref="Process.Start(ProcessStartInfo)"/> and returns this process in order to monitor the browser
        /// </summary>
        public static Process StartBrowser(string url, bool useShellExecute)
        {
            // Shell execution is what allows the SystemBrowser case to pass a bare URL as the
            // file name.
            Process userPreferedBrowserProcess = Process.Start(new ProcessStartInfo(GetPathWithUrl(url), GetArgsWithUrl(url)) { UseShellExecute = useShellExecute });
            // This returns at once. Waiting for the window handle, up to about three seconds,
            // happens on a separate task.
            BrowserHelper.SetProcessTopMost(userPreferedBrowserProcess);
            return userPreferedBrowserProcess;
        }

        /// <summary>
        /// Unlike the other registry reads, nothing is caught here. A missing key, an empty value,
        /// a value without ".exe", or a file that does not exist each throws DcalException, and
        /// registry exceptions pass through to the caller.
        /// </summary>
        private static string GetMsEdgePathWithExe()
        {
            var keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\MSEdgeHTM\shell\open\command";
            var valueName = "";
            var result = Registry.GetValue(keyName, valueName, string.Empty);
            if (result == null)
            {
                throw new DcalException("'" + keyName + "' in der Registry nicht gefunden", ErrorCode.DCA00047);
            }
            var path = result.ToString();
            if (String.IsNullOrEmpty(path))
            {
                throw new DcalException("Wert von '" + keyName + "' ist leer", ErrorCode.DCA00047);
            }
            // Example: "\"C:\p\msedge.exe\" --x %1" gives idx at the dot, and Substring(1, idx +
            // 3) drops the opening quote and ends at the final "e", giving C:\p\msedge.exe.
            int idx = path.IndexOf(@".exe"" ", StringComparison.InvariantCultureIgnoreCase);
            // Requiring idx > 0 also ensures there is an opening quote to skip at position 0.
            if (idx > 0)
            {
                // remove quotation marks and arguments
                path = path.Substring(1, idx - 1 + 4);
            }
            else
            {
                idx = path.IndexOf(@".exe ", StringComparison.InvariantCultureIgnoreCase);
                if (idx > 0)
                {
                    // remove arguments
                    path = path.Substring(0, idx + 4);
                }
                else
                {
                    throw new DcalException("im Wert von  '" + keyName + "' : '" + path + "' kein exe gefunden", ErrorCode.DCA00047);
                }
            }
            // Only an existing file is returned, so the caller gets a usable executable path or an
            // exception.
            if (System.IO.File.Exists(path) == false)
            {
                throw new DcalException("Die Datei '" + path + "' nicht gefunden. Quelle: '" + keyName + "'", ErrorCode.DCA00047);
            }
            return path;
        }

        private static string GetPathWithUrl(string url)
        {
            int indexOfExe;
            switch (MyForcedBrowserType)
            {
                case ForcedBrowserType.SystemBrowser:
                    // With shell execution the URL itself is the file name, and the shell opens it
                    // with the registered handler.
                    return url;
                case ForcedBrowserType.CustomBrowser:
                    return Path;
                default:
                    // The unsupported case skips the fixed "msedge.exe %1" command line and looks
                    // up Edge's installed path instead.
                    if (MyDefaultBrowserType == DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge)
                    {
                        return GetMsEdgePathWithExe();
                    }
                    // Unquoted "C:\x.exe -a %1" gives "C:\x.exe". Quoted "\"C:\y z\x.exe\" -a %1"
                    // adds 5 and keeps both quotes, giving "\"C:\y z\x.exe\"". Unlike Path, no
                    // trimming is done.
                    indexOfExe = DefaultBrowserCommandLine.IndexOf(".exe ", StringComparison.InvariantCultureIgnoreCase);
                    if (indexOfExe == -1)
                    {
                        indexOfExe = DefaultBrowserCommandLine.IndexOf(".exe\" ", StringComparison.InvariantCultureIgnoreCase);
                        if (indexOfExe == -1)
                        {
                            // A default command line with no recognisable .exe is replaced by the
                            // installed Edge.
                            return GetMsEdgePathWithExe();
                        }
                        indexOfExe += 5;
                    }
                    else
                    {
                        indexOfExe += 4;
                    }
                    return DefaultBrowserCommandLine.Substring(0, indexOfExe);
            }
        }

        private static string GetArgsWithUrl(string url)
        {
            int indexOfExe;
            // The shell opens the bare URL with its registered handler, so it takes no arguments.
            if (ForcedBrowserType.SystemBrowser == MyForcedBrowserType)
            {
                return string.Empty;
            }
            if (ForcedBrowserType.CustomBrowser == MyForcedBrowserType)
            {
                indexOfExe = ForcedBrowserCommandLine.IndexOf(".exe ", StringComparison.InvariantCultureIgnoreCase);
                if (indexOfExe == -1)
                {
                    indexOfExe = ForcedBrowserCommandLine.IndexOf(".exe\" ", StringComparison.InvariantCultureIgnoreCase);
                    if (indexOfExe == -1)
                    {
                        // Falls back to passing the URL as the only argument.
                        return url;
                    }
                    indexOfExe += 6;
                }
                else
                {
                    indexOfExe += 5;
                }
                return ForcedBrowserCommandLine.Substring(indexOfExe, ForcedBrowserCommandLine.Length - indexOfExe).Replace("%1", url);
            }

            // After adding 5, a value of 4 means ".exe " was not found, and in the nested check 5
            // means ".exe\" " was not found either.
            indexOfExe = DefaultBrowserCommandLine.IndexOf(".exe ", StringComparison.InvariantCultureIgnoreCase) + 5;
            if (indexOfExe == 4)
            {
                indexOfExe = DefaultBrowserCommandLine.IndexOf(".exe\" ", StringComparison.InvariantCultureIgnoreCase) + 6;
                if (indexOfExe == 5)
                {
                    return url;
                }
            }
            // The field is already filled because DefaultBrowserCommandLine was read above. Every
            // %1 is replaced, so a URL can appear more than once.
            string args = defaultBrowserCommandLine.Substring(indexOfExe, defaultBrowserCommandLine.Length - indexOfExe).Replace("%1", url);
            switch (MyDefaultBrowserType)
            {
                case DefaultBrowserType.InternetExplorer:
                    // This flag is what BrowserOpensNewWindow expects for Internet Explorer.
                    return "-noframemerging " + args;
                case DefaultBrowserType.Chrome:
                case DefaultBrowserType.EdgeChromium:
                case DefaultBrowserType.NotSupportedDefaultBrowserSoUseMSEdge:
                    {
                        // Uses the temp folder when the LOCALAPPDATA environment variable is not
                        // set.
                        var envVarValue = Environment.GetEnvironmentVariable("localappdata") ?? System.IO.Path.GetTempPath();
                        var userDirectory = System.IO.Path.Combine(envVarValue, @"TORDEREL\DATEN\B0001509", myDefaultBrowserType.ToString(), BrowserIdentifier);
                        return "--no-first-run --user-data-dir=\"" + userDirectory + "\" --new-window " + args;
                    }
                default:
                    // Reached only by a value outside the named DefaultBrowserType members, which
                    // then gets the registry arguments without extra flags.
                    return args;
            }
        }
    }
}
