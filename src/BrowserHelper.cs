using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Torderel.Cloud.Authentication
{
    public static class BrowserHelper
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr handle);

        public static void SetProcessForeground(Process process)
        {
            try
            {
                IntPtr windowHandle = process.MainWindowHandle;

                // this is needed, because the new process started is a kind of wrapper process which starts the main process (=> mainwindowhandle might not be set immediatly)
                for (int i = 0; (windowHandle == IntPtr.Zero) && (i < 30); windowHandle = process.MainWindowHandle, i++)
                {
                    System.Threading.Thread.Sleep(100);
                    // Stops early if the launcher process has handed off to another instance and
                    // exited, since its window will never appear.
                    if (process.HasExited)
                        return;
                }
                if (windowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(windowHandle);
                }
            }
            catch (InvalidOperationException)
            {
                // ignore this. Process might run in elevated mode
            }
        }

        public static void SetProcessTopMost(Process process)
        {
            if (process != null)
            {
                // Runs on a thread-pool task so the caller is not blocked for the polling delay.
                // Any exception other than InvalidOperationException stays unobserved inside the
                // task.
                Task t = new Task(() => { SetProcessForeground(process); });
                t.Start();
            }
        }
    }
}
