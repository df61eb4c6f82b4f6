using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TbtDchInstallerShared
{
    public class Utilities
    {
        /// <summary>
        /// Function returns a path to the WixSharp binaries folder.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <returns></returns>
        public static string GetWixBinariesPath()
        {
            // Relative to the current directory, not the executable's location.
            var wrappedWixPackages = Directory.GetDirectories(@"..\packages", "*WixSharp.wix.bin*");
            if (wrappedWixPackages.Length == 0)
            {
                throw new DirectoryNotFoundException("Wix binaries aren't found in packages");
            }

            // Picks the folder with the highest version in its name, e.g. 3.14.1 above 3.9.0.
            return Path.GetFullPath(
                wrappedWixPackages.OrderByDescending(d => new Version(Regex.Match(Path.GetFileName(d), @"\d+(\.\d+)+").Value)).ElementAt(0) + @"\tools\bin");
        }

        /// <summary>
        /// Internally uses SignFile.bat script to sign given file.
        /// </summary>
        /// <param name="filepath">Path to the file that will be signed.</param>
        /// <param name="logger"></param>
        /// <exception cref="Exception"></exception>
        /// <returns></returns>
        public static void SignFile(string filepath, ILogger logger)
        {
            logger.Log("Signing " + filepath);

            // The parent of the current directory is passed to the script as its working folder.
            var workingDir = System.IO.Path.Combine(Environment.CurrentDirectory, @"..");
            // Mono splits the arguments as a shell does and drops backslashes; on Windows the path is unchanged.
            var cmdStr = @"/C " + TbtDchInstallerConfig.SignFileScriptPath.Replace('\\', Path.DirectorySeparatorChar)
                       + " " + WrapArgWithQuotesForRunProcess(workingDir)
                       + " " + WrapArgWithQuotesForRunProcess(filepath);

            string processOutput;
            // Any nonzero code, including -1 from a timeout, is treated as a signing failure.
            if (ProcessRunner.RunProcess("cmd.exe", cmdStr, out processOutput, logger) != 0)
            {  
                throw new Exception("Failed to sign " + filepath);
            }
        }

        public static string GetDriverVersionFromInf(string infPath)
        {
            using (var reader = File.OpenText(infPath))
            {
                var infContent = reader.ReadToEnd();
                var driverVersionRegex = new Regex(@"DriverVer.*,(?<driverVer>\d+\.\d+\.\d+\.\d+)");
                var versionMatch = driverVersionRegex.Match(infContent);
                if (!versionMatch.Success)
                {
                    throw new VersionNotFoundException("Driver version wasn't found in the " + infPath);
                }
                return versionMatch.Groups["driverVer"].Value;
            }
        }

        public static string WrapArgWithQuotesForRunProcess(string arg)
        {
            // Returns the argument unchanged, so paths with spaces are passed unquoted.
            return arg;
        }
    }
}
