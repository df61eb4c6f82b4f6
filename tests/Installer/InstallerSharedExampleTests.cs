/*
 * Builds a temp tree with work, temp, Scripts and three WiX package folders, then runs
 * TbtDchInstallerSharedExample twice under Mono. The first run uses cat as the tool over two files
 * and one missing file; the second uses sleep so the tool hits the 60-second kill. The output and
 * log of both runs are checked after the tree is deleted.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ThunderboltControl.Tests.Installer
{
    /// <summary>
    /// TbtDchInstallerSharedExample under Mono, run from work/ beside packages/ and Scripts/ (the
    /// SignFile.bat stand-in), with the cmd.exe stand-in of stubs/ on the PATH.
    /// </summary>
    public class InstallerSharedExampleTests
    {
        [Fact]
        public void Example_SignsRunsToolFindsWixAndLogs()
        {
            var root = Directory.CreateTempSubdirectory("example").FullName;
            var temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            var work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // cat prints this content, which appears as the tool's output with exit code 0.
            File.WriteAllText(Path.Combine(work, "setup.msi"), "driver package\n");
            Directory.CreateDirectory(Path.Combine(root, "Scripts"));
            File.Copy(Path.Combine(MonoProgram.RepoRoot, "stubs", "Scripts", "SignFile.bat"), Path.Combine(root, "Scripts", "SignFile.bat"));
            // The expected pick is 3.14.1, the highest version, which is listed neither first nor
            // last here.
            foreach (var wix in new[] { "WixSharp.wix.bin.3.11.2", "WixSharp.wix.bin.3.14.1", "WixSharp.wix.bin.3.10.0" })
            {
                Directory.CreateDirectory(Path.Combine(root, "packages", wix, "tools", "bin"));
            }

            // The stubs folder comes first so its cmd.exe is found before any other; ':' is the
            // Unix path separator.
            var environment = new Dictionary<string, string>
            {
                ["PATH"] = Path.Combine(MonoProgram.RepoRoot, "stubs") + ":" + System.Environment.GetEnvironmentVariable("PATH"),
            };
            var (exitCode, output) = MonoProgram.Run(MonoProgram.Exe("TbtDchInstallerSharedExample"),
                new[] { "cat", "setup.msi", "setup.msi", "missing.msi" }, work, temp, environment);
            var log = MonoProgram.LogFile(temp, "SHARED-EXAMPLE");

            // A tool still running after the 60-second timeout is killed and gives -1.
            var (_, hungToolOutput) = MonoProgram.Run(MonoProgram.Exe("TbtDchInstallerSharedExample"),
                new[] { "sleep", "90", "setup.msi" }, work, Directory.CreateDirectory(Path.Combine(root, "temp-hung")).FullName, environment);
            // Deleting before the asserts cleans up even when an assert fails; the log has already
            // been read.
            Directory.Delete(root, true);

            // missing.msi fails to sign, so the run exits 1 even though setup.msi is signed.
            Assert.Equal(1, exitCode);
            Assert.Contains("Languages: en-US,de-DE,es-ES,fr-FR,it-IT,ja-JP,ko-KR,pt-BR,zh-CN,zh-TW,zh-HK", output);
            Assert.Contains("WiX binaries: " + Path.Combine(root, "packages", "WixSharp.wix.bin.3.14.1", "tools", "bin"), output);
            Assert.Contains("Tool exit code: 0, output: driver package", output);
            Assert.Contains("Signed setup.msi", output);
            Assert.Contains("Failed to sign missing.msi", output);
            Assert.Contains("Failed to sign missing.msi", log);
            Assert.Contains("Signed setup.msi", log);
            Assert.Contains("The process is still running after 60000ms. killing it", hungToolOutput);
            Assert.Contains("Tool exit code: -1", hungToolOutput);
        }
    }
}
