using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ThunderboltControl.Tests.Installer
{
    /// <summary>
    /// InstallPreconditionsChecker under Mono on a SystemRoot folder (INF\OEM*.INF) and a Mono
    /// registry folder (MONO_REGISTRY_PATH) made in a temp folder.
    /// </summary>
    public class PreconditionsCheckerTests
    {
        private const string InstalledDriver = "1.41.500.0";

        [Fact]
        public void NoNewerDriverInstalled_ValidatesAndLogs()
        {
            // Installing the same version as the one already installed passes.
            var (exitCode, log) = RunChecker(new[] { InstalledDriver }, "19045", "DriverVer=05/10/2019," + InstalledDriver);

            Assert.Equal(0, exitCode);
            Assert.Contains("OEM12.INF, with driver version - " + InstalledDriver, log);
            Assert.Contains("Preconditions validated.", log);
        }

        // Linux keeps the low 8 bits of the exit code: -1 is 255, -2147023258 (malformed argument) is 102.
        // With no display the message box throws, and the checker's catch also gives -1.
        [Theory]
        [InlineData(new string[0], "19045", 0, "Probably rollback.")]
        [InlineData(new[] { "1.41.500.0", "1.41.600.0" }, "19045", 0, "Probably rollback.")]
        [InlineData(new[] { "1.41.500" }, "19045", 102, "valid current driver version")]
        [InlineData(new[] { "1.41.600.0" }, "15063", 255, "OS build version is not supported - 15063")]
        [InlineData(new[] { "1.41.400.0" }, "19045", 255, "Newer Thunderbolt(TM) driver version is already installed.")]
        [InlineData(new[] { "1.41.600.0" }, "19045", 0, "Preconditions validated.")]
        public void ExitCodeAndLog(string[] args, string osBuild, int expectedExitCode, string expectedLog)
        {
            var (exitCode, log) = RunChecker(args, osBuild, "DriverVer=05/10/2019," + InstalledDriver);

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expectedLog, log);
        }

        [Fact]
        public void InfWithoutDriverVer_Fails()
        {
            // An empty line leaves OEM12.INF with its catalog but no DriverVer, so no installed
            // version can be read.
            var (exitCode, log) = RunChecker(new[] { InstalledDriver }, "19045", "");

            Assert.Equal(255, exitCode);
            Assert.Contains("Driver version wasn't found in the", log);
        }

        private static (int ExitCode, string Log) RunChecker(string[] args, string osBuild, string driverVerLine)
        {
            var root = Directory.CreateTempSubdirectory("checker").FullName;
            var temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            // Mono's file registry: <MONO_REGISTRY_PATH>/LocalMachine/<lower-case key path>/values.xml.
            var key = Directory.CreateDirectory(Path.Combine(root, "registry", "LocalMachine", "software", "microsoft", "windows nt", "currentversion"));
            // CurrentBuild holds the OS build that the checker reports and tests.
            File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
                "<values>\n<value name=\"CurrentBuild\"\ntype=\"string\">" + osBuild + "</value>\n</values>\n");
            // The checker matches "CatalogFile = " + DchBaseInfName + ".cat"; Mono matches OEM*.INF case-sensitively.
            var inf = Directory.CreateDirectory(Path.Combine(root, "SystemRoot", "INF"));
            // Its CatalogFile matches the checker's catalog name, which makes this the INF whose
            // version counts.
            File.WriteAllText(Path.Combine(inf.FullName, "OEM12.INF"),
                "[Version]\nSignature=\"$WINDOWS NT$\"\nCatalogFile=TbtHostController.inf.cat\n" + driverVerLine + "\n");
            File.WriteAllText(Path.Combine(inf.FullName, "OEM3.INF"), "[Version]\nCatalogFile=Other.cat\nDriverVer=01/01/2030,9.0.0.0\n");

            // The working folder is the temp root, and the two variables point the checker at the
            // SystemRoot and registry built above.
            var (exitCode, _) = MonoProgram.Run(MonoProgram.Exe("InstallPreconditionsChecker"), args, root, temp,
                new Dictionary<string, string>
                {
                    ["SystemRoot"] = Path.Combine(root, "SystemRoot"),
                    ["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry"),
                });
            var log = MonoProgram.LogFile(temp, "PRECONDITIONS-CHECK");
            Directory.Delete(root, true);
            return (exitCode, log);
        }
    }
}
