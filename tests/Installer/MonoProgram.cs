using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ThunderboltControl.Tests.Installer
{
    /// <summary>Runs a built installer program under Mono as a user does, with no display.</summary>
    internal static class MonoProgram
    {
        public static readonly string RepoRoot = FindRepoRoot();

        /// <summary>The built exe of a project under TbtDchInstallerShared/src, in the tests' configuration.</summary>
        public static string Exe(string project)
        {
            var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            return Path.Combine(RepoRoot, "TbtDchInstallerShared", "src", project, "bin", configuration, "net48", project + ".exe");
        }

        /// <summary>Runs the exe with TMPDIR/TEMP set to tempDir; returns the exit code (low 8 bits) and the output.</summary>
        public static (int ExitCode, string Output) Run(string exe, IEnumerable<string> args, string workDir, string tempDir,
            IDictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("mono") { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(exe);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["TMPDIR"] = tempDir;
            start.Environment["TEMP"] = tempDir;
            start.Environment.Remove("DISPLAY");
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                start.Environment[pair.Key] = pair.Value;
            }

            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        /// <summary>The text of the one log file a program left in tempDir.</summary>
        public static string LogFile(string tempDir, string name)
        {
            return File.ReadAllText(Directory.GetFiles(tempDir, "TBT-DCH-" + name + "_log_*.txt").Single());
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "ThunderboltControl.slnx")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
