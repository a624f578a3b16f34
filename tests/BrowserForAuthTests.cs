/*
 * Runs the example program, or this test assembly, under Mono in a new process for each registry
 * setup and checks its printed lines. Registry values are written as Mono's registry folders in a
 * temporary directory, and the child finds them through environment variables. The child prints
 * what BrowserForAuth decided and then starts the browser, whose command line also reaches the
 * captured output, so each assertion matches one exact line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using Xunit;

namespace Torderel.Cloud.Authentication.Tests
{
    /// <summary>
    /// BrowserForAuth keeps every registry value for the life of the process, and Mono finds its registry when a
    /// process starts, so each configuration runs in a process of its own.
    /// </summary>
    public class BrowserForAuthTests
    {
        private const string Url = "https://login.example.org/start?client=demo";
        private const string UserChoice = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
        private const string InstalledEdge = @"HKEY_LOCAL_MACHINE\SOFTWARE\Classes\MSEdgeHTM\shell\open\command";
        /// <summary>
        /// Reads the private static key name from BrowserForAuth by reflection, so the
        /// forced-browser values land under whatever key the class itself reads.
        /// </summary>
        private static readonly string Forced = (string)typeof(BrowserForAuth).GetField("regKeyName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        private static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe");
        /// <summary>
        /// The stubs folder sits four directories above the test binaries.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        private static readonly string Chrome = Path.Combine(Stubs, "chrome.exe");
        private static readonly string Edge = Path.Combine(Stubs, "msedge.exe");
        /// <summary>
        /// Maps each hive to its folder under the temporary directory; HKEY_CURRENT_USER goes under
        /// .mono/registry because HOME points there, and a hive missing here makes the lookup in
        /// Run throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, string> Stores = new Dictionary<string, string>
        {
            { "HKEY_CURRENT_USER", ".mono/registry/CurrentUser" },
            { "HKEY_CLASSES_ROOT", "ClassesRoot" },
            { "HKEY_LOCAL_MACHINE", "LocalMachine" },
        };

        [Fact]
        public void ForcedCustomBrowserStartsItsExeWithTheArguments()
        {
            var lines = Run(Example, (Forced, "BrowserCommandLine", Chrome + " --new-window %1"));
            Assert.Contains("MyForcedBrowserType: CustomBrowser (valid: True)", lines);
            Assert.Contains("Path: " + Chrome, lines);
            Assert.Contains("GetProcessName: chrome", lines);
            Assert.Contains("BrowserOpensNewWindow: True", lines);
            // Assert.Contains on the line array needs an exact element, so this is the exe's own
            // output with %1 replaced by the URL.
            Assert.Contains("chrome.exe --new-window " + Url, lines);

            // Without --new-window in the forced command, the browser is not reported as opening a
            // new window.
            Assert.Contains("BrowserOpensNewWindow: False", Run(Example, (Forced, "BrowserCommandLine", Chrome + " %1")));

            // A quoted exe, the form for a path with spaces, starts that exe without its quotes.
            lines = Run(Example, (Forced, "BrowserCommandLine", "\"" + Chrome + "\" --new-window %1"));
            Assert.Contains("MyForcedBrowserType: CustomBrowser (valid: True)", lines);
            Assert.Contains("Path: " + Chrome, lines);
            Assert.Contains("chrome.exe --new-window " + Url, lines);
        }

        [Fact]
        public void ForcedSystemBrowserLeavesTheUrlToTheShellAndAnEmptyValueIsNone()
        {
            // Mono cannot hand a bare URL to the shell, so only the decisions are checked.
            var lines = Run(Example, (Forced, "BrowserCommandLine", "<SystemBrowser>"));
            Assert.Contains("MyForcedBrowserType: SystemBrowser (valid: True)", lines);
            // The system browser keeps the bare %1 as its path and has an empty process name.
            Assert.Contains("Path: %1", lines);
            Assert.Contains("GetProcessName: ", lines);
            Assert.Contains("BrowserOpensNewWindow: False", lines);

            // An empty forced command line is not valid and counts as no forced browser.
            Assert.Contains("MyForcedBrowserType: None (valid: False)", Run(Example, (Forced, "BrowserCommandLine", "")));
        }

        [Fact]
        public void DefaultBrowserComesFromTheUserChoiceProgId()
        {
            var lines = Run(Example, (UserChoice, "ProgId", "ChromeHTML"), (@"HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command", "", Chrome + " --single-argument %1"));
            Assert.Contains("MyDefaultBrowserType: Chrome", lines);
            // For a default browser, Path is the whole registered command, not just the exe as in
            // the forced case.
            Assert.Contains("Path: " + Chrome + " --single-argument %1", lines);
            Assert.Contains("GetProcessName: chrome", lines);
            Assert.Contains("BrowserOpensNewWindow: True", lines);
            // The Chrome default gains --no-first-run, a user-data-dir under localappdata and
            // --new-window ahead of the registered arguments.
            Assert.Contains(@"chrome.exe --no-first-run --user-data-dir=<localappdata>/TORDEREL\DATEN\B0001509/Chrome/16101983 --new-window --single-argument " + Url, lines);

            lines = Run(Example, (UserChoice, "ProgId", "IE.HTTPS"), (@"HKEY_CLASSES_ROOT\IE.HTTPS\shell\open\command", "", Chrome + " %1"));
            Assert.Contains("MyDefaultBrowserType: InternetExplorer", lines);
            // The IE.HTTPS ProgId selects InternetExplorer and adds -noframemerging, even though
            // its registered command runs chrome.exe.
            Assert.Contains("chrome.exe -noframemerging " + Url, lines);

            // MSEdgeHTM is recognised from the ProgId alone, with no command value registered.
            lines = Run(Example, (UserChoice, "ProgId", "MSEdgeHTM"));
            Assert.Contains("MyDefaultBrowserType: EdgeChromium", lines);
            Assert.Contains("GetProcessName: msedge", lines);

            Assert.Contains("MyDefaultBrowserType: Chrome", Run(Example, (UserChoice, "ProgId", "MSEdgeChromeHTML")));
        }

        [Fact]
        public void NoSupportedDefaultBrowserStartsTheInstalledEdgeOrFailsWithDCA00047()
        {
            // With no UserChoice the installed Edge command is used; the expected line shows its
            // --single-argument dropped.
            var lines = Run(Example, (InstalledEdge, "", "\"" + Edge + "\" --single-argument %1"));
            Assert.Contains("MyDefaultBrowserType: NotSupportedDefaultBrowserSoUseMSEdge", lines);
            Assert.Contains(@"msedge.exe --no-first-run --user-data-dir=<localappdata>/TORDEREL\DATEN\B0001509/NotSupportedDefaultBrowserSoUseMSEdge/16101983 --new-window " + Url, lines);

            // Both an empty registry and an installed-Edge command naming none.exe are expected to
            // end in the same error.
            foreach (var installedEdge in new[] { Run(Example), Run(Example, (InstalledEdge, "", Path.Combine(Stubs, "none.exe") + " %1")) })
            {
                Assert.Contains(installedEdge, line => line.StartsWith("DCA00047: "));
                // Run appends the exit code last; 1 is what the example returns after catching
                // DcalException.
                Assert.Equal("exit 1", installedEdge[installedEdge.Length - 1]);
            }
        }

        [Fact]
        public void StartBrowserWithoutShellExecuteStillRunsTheBrowser()
        {
            // Runs this test assembly itself, so its private Main calls StartBrowser with false.
            var lines = Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.exe"), (Forced, "BrowserCommandLine", Chrome + " %1"));
            Assert.Contains("UseShellExecute: False", lines);
            Assert.Contains("chrome.exe " + Url, lines);
        }

        [Fact]
        public void SetProcessForegroundStopsWaitingForAWindowOnceTheBrowserHasExited()
        {
            var browser = Process.Start(new ProcessStartInfo(Chrome, Url) { UseShellExecute = false, RedirectStandardOutput = true });
            var watch = Stopwatch.StartNew();
            BrowserHelper.SetProcessForeground(browser);
            // Starting the chrome exe directly and then calling SetProcessForeground must return
            // within two seconds.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            // A process that was never started has no window to ask for: the InvalidOperationException is ignored.
            BrowserHelper.SetProcessForeground(new Process());
        }

        /// <summary>
        /// Run by <see cref="StartBrowserWithoutShellExecuteStillRunsTheBrowser"/> in a process of its own.
        /// </summary>
        private static void Main(string[] args)
        {
            var process = BrowserForAuth.StartBrowser(args[0], false);
            // Prints the start setting so the parent test can check that false was passed through.
            Console.WriteLine("UseShellExecute: " + process.StartInfo.UseShellExecute);
            process.WaitForExit();
        }

        /// <summary>
        /// Lays the registry values out in a fresh folder as Mono keeps them, runs the program on <see cref="Url"/> with
        /// HOME, MONO_REGISTRY_PATH and localappdata pointed at that folder, and returns the lines that it and the
        /// stand-in browser printed, the folder shown as &lt;localappdata&gt;, and last its exit code.
        /// </summary>
        private static string[] Run(string program, params (string Key, string Name, string Value)[] values)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            foreach (var value in values)
            {
                // The hive is the text before the first backslash, for example HKEY_LOCAL_MACHINE
                // for InstalledEdge.
                var store = value.Key.Substring(0, value.Key.IndexOf('\\'));
                // The rest of the key becomes lowercase folders, so InstalledEdge lands in
                // LocalMachine/software/classes/msedgehtm/shell/open/command.
                var keyFolder = Path.Combine(folder, Stores[store], value.Key.Substring(store.Length + 1).ToLowerInvariant().Replace('\\', '/'));
                Directory.CreateDirectory(keyFolder);
                // Escape keeps characters such as the quotes around a path, or the angle brackets
                // of <SystemBrowser>, from breaking the XML.
                File.WriteAllText(Path.Combine(keyFolder, "values.xml"), "<values><value name=\"" + value.Name + "\" type=\"string\">" + SecurityElement.Escape(value.Value) + "</value></values>");
            }
            // The program path is quoted so a base directory with spaces stays one argument.
            var startInfo = new ProcessStartInfo("mono", "\"" + program + "\" " + Url) { UseShellExecute = false, RedirectStandardOutput = true };
            // HOME makes the current-user hive resolve under the temporary folder,
            // MONO_REGISTRY_PATH the machine hives, and localappdata the user-data-dir that the
            // browser arguments are built from.
            startInfo.EnvironmentVariables["HOME"] = folder;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = folder;
            startInfo.EnvironmentVariables["localappdata"] = folder;
            using (var process = Process.Start(startInfo))
            {
                // Output is read to its end before waiting, so a child that fills the pipe cannot
                // block on a parent that is waiting for it to exit.
                var output = process.StandardOutput.ReadToEnd().Replace(folder, "<localappdata>");
                process.WaitForExit();
                Directory.Delete(folder, true);
                // The exit line follows the output's last newline, so after the split it is the
                // final element.
                return (output + "exit " + process.ExitCode).Split('\n');
            }
        }
    }
}
