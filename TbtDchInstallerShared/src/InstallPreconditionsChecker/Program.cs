/*
 * Runs before a driver install, taking the version about to be installed as its only argument and
 * returning an exit code that lets the install proceed (0) or stops it. Main checks the argument,
 * reads the OS build from the registry and compares it with the minimum. It then scans the OEM INF
 * files for the base driver's catalog and compares the highest version found with the requested
 * one. All outcomes go through one shared logger, whose buffered lines are written to a temp file
 * when Main's using block ends.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using TbtDchInstallerShared;

namespace InstallPreconditionsChecker
{
    internal class Program
    {
        private const string WindowsVersionRegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const uint MINIMUM_SUPPORTED_OS_BUILD = 16299; // Fall Created Update - 1709 https://docs.microsoft.com/en-us/windows/desktop/SysInfo/operating-system-version
        private static ConsoleLogger _logger;

        private static int Main(string[] args)
        {
            // Because storeToFile is true, disposal at the end of this block, including on every
            // early return, writes all logged lines to a temp file.
            using (_logger = new ConsoleLogger(TbtDchInstallerConfig.LogPrefix + "PRECONDITIONS-CHECK", true))
            {
                _logger.Log("Start running preconditions check");
                // Any argument count other than one exits with 0, so the install is not blocked;
                // the log text treats this as a rollback call.
                if (args.Length != 1)
                {
                    _logger.Log("The tool has to be called with current driver version as a single parameter. Probably rollback.");
                    return 0;
                }

                // The pattern is not anchored, so any argument containing four dot-separated
                // numbers passes.
                if (!_IsDriverVersion(args[0]))
                {
                    _logger.Log("The tool has to be called with a valid current driver version as a single parameter");
                    return -2147023258;
                }
                try
                {
                    var osBuildVersion = _GetOsBuildVersion();
                    // A missing registry key makes _GetOsBuildVersion return 0, which also ends
                    // here as an unsupported build.
                    if (osBuildVersion < MINIMUM_SUPPORTED_OS_BUILD)
                    {
                        _logger.Log(string.Format("OS build version is not supported - {0}", osBuildVersion));
                        System.Windows.Forms.MessageBox.Show(string.Format("Current Windows build version is {0}. ", osBuildVersion) +
                                                             string.Format("At least {0} is needed to be able to run this installer.", MINIMUM_SUPPORTED_OS_BUILD),
                                                             "Not supported Windows build version",
                                                             System.Windows.Forms.MessageBoxButtons.OK,
                                                             System.Windows.Forms.MessageBoxIcon.Error);
                        return -1;
                    }

                    if (_IsNewerDriverVersionInstalled(args[0]))
                    {
                        _logger.Log("Newer Thunderbolt(TM) driver version is already installed.");
                        System.Windows.Forms.MessageBox.Show("Newer Thunderbolt(TM) driver version is already installed. " +
                                                             "To downgrade, first uninstall the Thunderbolt(TM) driver",
                                                              "Driver downgrade attempt",
                                                              System.Windows.Forms.MessageBoxButtons.OK, 
                                                              System.Windows.Forms.MessageBoxIcon.Error);
                        return -1;
                    }
                } catch (Exception ex)
                {
                    // Failures from the checks above end here and stop the install with -1. These
                    // include parse errors and an INF that matches the catalog but has no
                    // DriverVer line.
                    _logger.Log(ex.ToString());
                    return -1;
                }
                
                _logger.Log("Preconditions validated.");
            }
            return 0;
        }

        private static bool _IsNewerDriverVersionInstalled(string versionToBeInstalled)
        {
            // We should go through the files since trying to open DriverStore for reading without priveledges
            // will fail on accessing the "Repository" folder.
            var files = Directory.GetFiles(Environment.GetEnvironmentVariable("SystemRoot") + @"\INF", "OEM*.INF", SearchOption.TopDirectoryOnly);
            var foundDriverVersion = "0.0.0.0";
            foreach (var infpath in files)
            {
                if (_IsTbtDchInf(infpath, TbtDchInstallerConfig.DchBaseInfName))
                {
                    var driverVersion = Utilities.GetDriverVersionFromInf(infpath);
                    _logger.Log(@"DCH inf is found - " + infpath + ", with driver version - " + driverVersion);
                    // Keeps the highest version when more than one OEM INF matches.
                    if (_CompareVersions(driverVersion, foundDriverVersion) > 0)
                    {
                        foundDriverVersion = driverVersion;
                    }
                }
            }

            return _CompareVersions(versionToBeInstalled, foundDriverVersion) < 0;
        }

        private static int _CompareVersions(string left, string right)
        {
            Version leftVersion, rightVersion;
            if (Version.TryParse(left, out leftVersion) && Version.TryParse(right, out rightVersion))
            {
                return leftVersion.CompareTo(rightVersion);
            }

            return string.Compare(left, right, StringComparison.Ordinal);
        }

        private static bool _IsTbtDchInf(string infPath, string dchBaseInfName)
        {
            using (var reader = File.OpenText(infPath))
            {
                var infContent = reader.ReadToEnd();
                // The INF name is inserted as regex text, so its dots match any character. The
                // match can be anywhere in the file content.
                var tbtHostControllerRegex = new Regex(@"CatalogFile\s*=\s*" + dchBaseInfName + @".cat");
                return tbtHostControllerRegex.IsMatch(infContent);
            }
        }

        private static bool _IsDriverVersion(string s)
        {
            var driverVersionRegex = new Regex(@"\d+\.\d+\.\d+\.\d+");
            return driverVersionRegex.IsMatch(s);
        }

        private static uint _GetOsBuildVersion()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(WindowsVersionRegKey))
            {
                if (key != null)
                {
                    // A missing or non-numeric CurrentBuild value makes uint.Parse throw, which
                    // Main turns into -1.
                    return uint.Parse((string) key.GetValue("CurrentBuild"));
                }
                _logger.Log("Couldn't get the windows build version");

                return 0;
            }
        }
    }
}
