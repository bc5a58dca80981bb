namespace Valridor.Windows.Shared.Helpers
{
    // Prinetor
    using static Prinetor.Windows.Shared.Log;

    // .NET Framework
    using System;
    using System.Diagnostics;
    using System.Text;

    /// <summary>
    /// Provides helper functions for running PowerShell scripts from the agent
    /// </summary>
    public class ScriptExecutionHelper
    {
        /// <summary>
        /// The exit codes returned by any operator script
        /// </summary>
        public enum ScriptExitCode
        {
            /// <summary>
            /// The enum values do not match the process exit codes: exit 0 maps to Success and exit
            /// 1 to ErrorStop, so always convert through the switch below, never by casting.
            /// </summary>
            ErrorStop = 0,
            Success = 1,
            ErrorProceed = 2,
            SuccessStop = 3
        }

        /// <summary>
        /// Executes the specified PowerShell script, passing the property, the value, and the objectGuid as arguments
        /// </summary>
        /// <param name="scriptPath">the UNC path to the PowerShell script</param>
        /// <param name="property">the property that should be updated by the script</param>
        /// <param name="propertyValue">the new value of the property</param>
        /// <param name="user">the objectGUID that should be passed to the script</param>
        /// <param name="waitForScript">if true, script result will be checked</param>
        /// <returns>the status code</returns>
        public static ScriptExitCode RunShellCommandForUpdate(string scriptPath, string property, Guid user, bool waitForScript = false, string propertyValue = null)
        {
            Logger.Debug($"Running script: -file {scriptPath} \"{property}\" \"{user}\"");
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.CreateNoWindow = false;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.WorkingDirectory = Environment.CurrentDirectory;
                startInfo.FileName = "powershell";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                string args = $"-file {QuoteArgument(scriptPath)} {QuoteArgument(property)} \"{user}\"";
                // Photo properties never get a value argument, whatever propertyValue holds;
                // ToLower throws on a null property, which the catch turns into ErrorStop.
                if (propertyValue != null && property.ToLower() != "thumbnailphoto" && property.ToLower() != "jpegphoto")
                {
                    // the binary value CANNOT be passed to powershell, because of the special characters it consists of. 
                    args += $" {QuoteArgument(propertyValue)}";
                }

                startInfo.Arguments = args;
                using (Process process = new Process())
                {
                    process.StartInfo = startInfo;
                    // Output is read asynchronously so a script writing a lot cannot block on a
                    // full pipe; each line is logged as it arrives, and a null Data marks end of
                    // stream.
                    process.OutputDataReceived += (sender, dataArgs) =>
                    {
                        Logger.Debug($"script: {dataArgs.Data}");
                    };
                    process.Start();
                    process.BeginOutputReadLine();
                    Logger.Debug($"Started: powershell {startInfo.Arguments}");
                    // Without waiting, the script's result is never seen and Success is returned
                    // as soon as it starts.
                    if (waitForScript)
                    {
                        process.WaitForExit();
                        int exitCode = process.ExitCode;
                        Logger.Debug($"Script exited with: {exitCode}");
                        switch(exitCode)
                        {
                            case 0:
                                return ScriptExitCode.Success;
                            case 1:
                                return ScriptExitCode.ErrorStop;
                            case 2:
                                return ScriptExitCode.ErrorProceed;
                            case 3:
                                return ScriptExitCode.SuccessStop;
                            // Any unlisted exit code, for example a script that is not found, is
                            // an ErrorStop.
                            default:
                                return ScriptExitCode.ErrorStop;
                        }
                    }
                    return ScriptExitCode.Success;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error starting: {scriptPath}, {ex.Message}");
                return ScriptExitCode.ErrorStop;
            }
        }

        /// <summary>
        /// Wraps a value in double quotes, escaping embedded quotes and backslashes so it stays a single argument
        /// </summary>
        /// <param name="value">the value to quote</param>
        /// <returns>the quoted argument</returns>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            // Backslashes are counted and held back, because their escaping depends on whether a
            // quote follows them.
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled and one more escapes the quote
                    // itself: a\" becomes a\\\".
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are copied unchanged.
                    quoted.Append('\\', backslashes);
                }

                quoted.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
