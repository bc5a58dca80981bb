/*
 * Runs ScriptExecutionHelper.RunShellCommandForUpdate on PowerShell scripts written into temporary
 * folders. Each generated script writes its arguments, one per line, to args.txt beside itself and
 * then exits with a chosen code. A test can therefore check both what the helper passed and how
 * each exit code maps onto ScriptExitCode. PathCollection at the end defines the non-parallel
 * collection the class joins.
 */
using System;
using System.Diagnostics;
using System.IO;
using Valridor.Windows.Shared.Helpers;
using Xunit;

namespace Prinetor.Tests
{
    /// <summary>
    /// Runs real PowerShell scripts through "powershell" on the PATH. One test changes PATH, so the
    /// class runs alone, as the other classes of this collection do.
    /// </summary>
    [Collection("path")]
    public class ScriptExecutionHelperTests
    {
        /// <summary>
        /// Writes update&lt;exitCode&gt;.ps1 into dir; for example, exit code 2 gives update2.ps1.
        /// The before text is placed ahead of the argument dump, so "Start-Sleep 5\n" delays the
        /// exit. Calls with the same code in one folder overwrite both the script and its args.txt.
        /// </summary>
        private static string Script(string dir, int exitCode, string before = "")
        {
            var path = Path.Combine(dir, $"update{exitCode}.ps1");
            File.WriteAllText(path, $"{before}$args | Set-Content -Path (Join-Path $PSScriptRoot 'args.txt')\nexit {exitCode}\n");
            return path;
        }

        [Fact]
        public void The_script_gets_the_property_user_and_value_and_its_exit_code_is_mapped()
        {
            // A folder whose name holds a space: the script path stays one argument.
            var dir = Directory.CreateTempSubdirectory().CreateSubdirectory("IT ops scripts").FullName;
            var user = Guid.NewGuid();

            // The value holds quotes, inner backslashes and a trailing backslash. The exact text
            // must come back as the third line of args.txt, which shows it reaches the script as
            // one unchanged argument.
            var result = ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 2), "title", user, true, "Head of \"Sales\" \\ EU\\");

            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.ErrorProceed, result);
            Assert.Equal(new[] { "title", user.ToString(), "Head of \"Sales\" \\ EU\\" }, File.ReadAllLines(Path.Combine(dir, "args.txt")));
        }

        [Fact]
        public void Exit_codes_map_to_their_meaning_and_a_photo_gets_no_value()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var user = Guid.NewGuid();

            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.ErrorStop, ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 1), "title", user, true, "x"));
            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.ErrorProceed, ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 2), "title", user, true, "x"));
            // For thumbnailPhoto only the property name and user GUID reach the script; the base64
            // value is not passed, so args.txt has two lines.
            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.SuccessStop, ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 3), "thumbnailPhoto", user, true, "AAEC"));
            Assert.Equal(new[] { "thumbnailPhoto", user.ToString() }, File.ReadAllLines(Path.Combine(dir, "args.txt")));
            // A script path that does not exist maps to ErrorStop, the same result as exit code 1.
            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.ErrorStop, ScriptExecutionHelper.RunShellCommandForUpdate(Path.Combine(dir, "missing.ps1"), "title", user, true, "x"));
        }

        [Fact]
        public void Without_waiting_the_result_is_Success_at_once_and_a_script_that_cannot_start_is_an_ErrorStop()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var watch = Stopwatch.StartNew();
            // The script sleeps 5 seconds and then exits with 1. The call that omits the last two
            // arguments still returns Success, and in under 4 seconds, so it does not wait for the
            // exit code.
            Assert.Equal(ScriptExecutionHelper.ScriptExitCode.Success, ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 1, "Start-Sleep 5\n"), "title", Guid.NewGuid()));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4));

            var path = Environment.GetEnvironmentVariable("PATH");
            // PATH now holds only the temporary folder, where "powershell" cannot be found, so the
            // process cannot start. The finally block restores PATH for every later test.
            Environment.SetEnvironmentVariable("PATH", dir);
            try
            {
                Assert.Equal(ScriptExecutionHelper.ScriptExitCode.ErrorStop, ScriptExecutionHelper.RunShellCommandForUpdate(Script(dir, 0), "title", Guid.NewGuid(), true, "x"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running beside other tests, which matters
    /// because of the PATH change above.
    /// </summary>
    [CollectionDefinition("path", DisableParallelization = true)]
    public class PathCollection { }
}
