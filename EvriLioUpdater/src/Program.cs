/*
 * Entry point that makes the updater run from a copy of itself in the user temp folder. A normal
 * launch copies the updater's files into a SelfCopy folder, starts that copy with the same
 * arguments plus --tempMode=1, and exits without opening a window. The copy sees temp mode, parses
 * its arguments into UpdaterLaunchInfo and runs UpdaterForm until that form ends the message loop.
 * The update itself is therefore done by the temp process, not by the executable in the starting
 * folder.
 */
using System.Diagnostics;

namespace EvriLioUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Must run before any form or message box is created, because it sets the
            // application-wide visual defaults they pick up.
            ApplicationConfiguration.Initialize();

            var launchInfo = ParseLaunchArgs(args);

            // A non-temp launch returns here without Application.Run, so this process ends as soon
            // as the copy has been started or the error box is dismissed.
            if (!launchInfo.IsTempMode)
            {
                RelaunchFromTempAndExit(args);
                return;
            }

            Application.Run(new UpdaterForm(launchInfo));
        }

        /// <summary>
        /// Prefixes match case-insensitively, surrounding double quotes are trimmed, unknown
        /// arguments are ignored and a repeated key keeps its last value; for example
        /// --VERSION="2.1" yields Version 2.1.
        /// </summary>
        private static UpdaterLaunchInfo ParseLaunchArgs(string[] args)
        {
            var info = new UpdaterLaunchInfo();

            foreach (var arg in args)
            {
                if (arg.StartsWith("--installDir=", StringComparison.OrdinalIgnoreCase))
                {
                    info.InstallDir = arg.Substring("--installDir=".Length).Trim('"');
                }
                else if (arg.StartsWith("--setupUrl=", StringComparison.OrdinalIgnoreCase))
                {
                    info.SetupUrl = arg.Substring("--setupUrl=".Length).Trim('"');
                }
                else if (arg.StartsWith("--version=", StringComparison.OrdinalIgnoreCase))
                {
                    info.Version = arg.Substring("--version=".Length).Trim('"');
                }
                else if (arg.StartsWith("--title=", StringComparison.OrdinalIgnoreCase))
                {
                    info.Title = arg.Substring("--title=".Length).Trim('"');
                }
                else if (arg.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase))
                {
                    var value = arg.Substring("--tempMode=".Length).Trim('"');
                    // Only "1" or "true" in any casing turns temp mode on; "0", "yes" or an empty
                    // value leave it false.
                    info.IsTempMode =
                        value.Equals("1", StringComparison.OrdinalIgnoreCase) ||
                        value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }

            return info;
        }

        /// <summary>
        /// Copies into one fixed folder and overwrites earlier copies; missing support files are
        /// skipped, but a missing exe aborts through the catch below.
        /// </summary>
        private static void RelaunchFromTempAndExit(string[] originalArgs)
        {
            try
            {
                var currentDir = AppContext.BaseDirectory;
                var tempDir = Path.Combine(Path.GetTempPath(), "EvriLioUpdater", "SelfCopy");
                Directory.CreateDirectory(tempDir);

                var filesToCopy = new[]
                {
                    "EvriLioUpdater.exe",
                    "EvriLioUpdater.dll",
                    "EvriLioUpdater.deps.json",
                    "EvriLioUpdater.runtimeconfig.json"
                };

                foreach (var name in filesToCopy)
                {
                    var src = Path.Combine(currentDir, name);
                    var dst = Path.Combine(tempDir, name);

                    if (File.Exists(src))
                        File.Copy(src, dst, true);
                }

                var tempExe = Path.Combine(tempDir, "EvriLioUpdater.exe");

                if (!File.Exists(tempExe))
                    throw new FileNotFoundException("Temp updater EXE was not created.", tempExe);

                var argsList = new List<string>(originalArgs);

                // An existing --tempMode argument is passed on unchanged; the flag is appended
                // only when none is present.
                if (!argsList.Any(a => a.StartsWith("--tempMode=", StringComparison.OrdinalIgnoreCase)))
                    argsList.Add("--tempMode=1");

                var psi = new ProcessStartInfo
                {
                    FileName = tempExe,
                    UseShellExecute = false
                };

                // ArgumentList passes each argument to the new process as a separate item, so
                // values containing spaces arrive intact.
                foreach (var arg in argsList)
                    psi.ArgumentList.Add(arg);

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Any copy or start failure is reported here and the process then ends without
                // running an update.
                MessageBox.Show(
                    "Failed to prepare updater.\n\n" + ex.Message,
                    "EvriLio Updater",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
