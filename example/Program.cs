using System;

namespace Torderel.Cloud.Authentication.Example
{
    /// <summary>
    /// Opens the URL given as the argument in the browser that <see cref="BrowserForAuth"/> picks, as a program
    /// that signs a user in does, and waits for that browser to end.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = args[0];
            Console.WriteLine("MyForcedBrowserType: " + BrowserForAuth.MyForcedBrowserType + " (valid: " + BrowserForAuth.ValidForcedBrowserCommandLine + ")");
            Console.WriteLine("MyDefaultBrowserType: " + BrowserForAuth.MyDefaultBrowserType);
            Console.WriteLine("Path: " + BrowserForAuth.Path);
            Console.WriteLine("GetProcessName: " + BrowserForAuth.GetProcessName());
            Console.WriteLine("BrowserOpensNewWindow: " + BrowserForAuth.BrowserOpensNewWindow());
            try
            {
                var process = BrowserForAuth.StartBrowser(url, true);
                if (process != null)
                {
                    Console.WriteLine("Started process " + process.Id);
                    process.WaitForExit();
                }
                return 0;
            }
            catch (DcalException e)
            {
                Console.WriteLine(e.ErrorCode + ": " + e.Message);
                return 1;
            }
        }
    }
}
