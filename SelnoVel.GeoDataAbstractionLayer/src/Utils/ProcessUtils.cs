using System;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using log4net;

namespace SelnoVel.Utils
{
    /// <summary>
    /// Starts external programs. The arguments are joined with spaces; callers quote them. Mono
    /// splits the command line like a shell, where a backslash escapes the next character, so
    /// each backslash is doubled to reach the program as Windows passes it.
    /// </summary>
    public class ProcessUtils
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int runProcess(bool waitForExit, string executable, string[] arguments)
        {
            return runProcess(waitForExit, executable, null, arguments);
        }

        /// <summary>
        /// Returns the exit code, or 0 at once when not waiting for the exit.
        /// </summary>
        public static int runProcess(bool waitForExit, string executable, string workingDir, string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(executable, string.Join(" ", arguments).Replace(@"\", @"\\"));
            startInfo.UseShellExecute = false;
            if (workingDir != null)
            {
                startInfo.WorkingDirectory = workingDir;
            }
            _logger.InfoFormat("runProcess(): {0} {1}", executable, startInfo.Arguments);
            using (Process process = Process.Start(startInfo))
            {
                if (!waitForExit)
                {
                    return 0;
                }
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Puts the text on the clipboard, from a thread of its own as the clipboard needs a
        /// single-threaded apartment (on X11 a display, e.g. Xvfb).
        /// </summary>
        public static void copyToClipboard(string text)
        {
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetText(text);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                throw failure;
            }
        }
    }
}
