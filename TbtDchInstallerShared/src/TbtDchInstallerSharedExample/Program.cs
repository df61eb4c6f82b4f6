/*
 * Exercises the shared installer library from the command line. After checking the arguments it
 * logs the configured language codes and the WiX binaries path, runs the given tool once with its
 * argument, and then signs each remaining file in turn through Utilities.SignFile. A file that
 * fails to sign is logged and counted without stopping the others, and that count becomes the
 * process exit code.
 */
using System;
using System.Linq;
using TbtDchInstallerShared;

namespace TbtDchInstallerSharedExample
{
    /// <summary>
    /// Example of the shared library's parts that InstallPreconditionsChecker doesn't use.
    /// Usage: TbtDchInstallerSharedExample.exe tool tool-argument file-to-sign...
    /// Run it from a folder whose parent holds packages\*WixSharp.wix.bin* and Scripts\SignFile.bat.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // With fewer than three arguments there is no file to sign, so the usage line is
            // printed and 1 is returned before any logger is created.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: TbtDchInstallerSharedExample.exe <tool> <tool argument> <file to sign>...");
                return 1;
            }

            var failures = 0;
            using (var logger = new ConsoleLogger(TbtDchInstallerConfig.LogPrefix + "SHARED-EXAMPLE", true))
            {
                logger.Log("Languages: " + TbtDchInstallerConfig.LanguagesToCodesString());
                logger.Log("WiX binaries: " + Utilities.GetWixBinariesPath());

                string output;
                var exitCode = ProcessRunner.RunProcess(args[0], Utilities.WrapArgWithQuotesForRunProcess(args[1]), out output, logger);
                // The tool's exit code is only logged and never adds to the failures that are
                // returned.
                logger.Log(string.Format("Tool exit code: {0}, output: {1}", exitCode, output.Trim()));

                foreach (var file in args.Skip(2))
                {
                    try
                    {
                        Utilities.SignFile(file, logger);
                        logger.Log("Signed " + file);
                    }
                    catch (Exception ex)
                    {
                        logger.Log(ex.Message);
                        failures++;
                    }
                }
            }
            return failures;
        }
    }
}
