namespace IXRARIX.ExamServer.Helpers
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;

    public static class ProcessHelper
    {
        /// <summary>
        /// Runs the script and waits for it: 200 when it exits 0, 1 when it exits non-zero, 2 when
        /// it cannot be started, 500 on any other exception; with its output or error text.
        /// </summary>
        public static (int, string) ExecuteProcess(string filePath)
        {
            try
            {
                var startInfo = new ProcessStartInfo(filePath)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var process = Process.Start(startInfo);
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? (200, output) : (1, error.Result + output);
            }
            catch (Win32Exception ex)
            {
                return (2, ex.Message);
            }
            catch (Exception ex)
            {
                return (500, ex.Message);
            }
        }
    }
}
