/*
 * Gives each test its own scratch tree and runs SHPIO.exe under mono against it. The constructor
 * creates the farm and temp folders, and Put and Get write and read farm files. Start points the
 * program's farm, kernel log, command file, temp folder and registry into the tree through
 * environment variables. Run and WaitForKernelLog then collect results. The log properties re-read
 * their files on each access, so they show the state after the latest run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLVEREN.Tests
{
    /// <summary>
    /// A farm, temp folder, registry and kernel log of a test's own, and SHPIO.exe started under
    /// mono on them as its users start it.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The standard antivirus test string, used as file content that the scans treat as
        /// infected.
        /// </summary>
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        public const string ProfileKey = "LocalMachine/software/solveren/solveren security/currentversion/plugins/01004200/profiles/@my profile";

        /// <summary>
        /// A new GUID per instance keeps sandboxes apart, and tests also run one at a time across
        /// the assembly.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "shpio-test-" + Guid.NewGuid().ToString("N"));
        public string Farm { get { return Path.Combine(Dir, "farm"); } }
        public string Temp { get { return Path.Combine(Dir, "temp"); } }
        public string CommandFile { get { return Path.Combine(Dir, "command"); } }
        /// <summary>
        /// A missing file reads as empty, so an empty KernelLog means no kernel log was written at
        /// all.
        /// </summary>
        public string KernelLog { get { return Read(Path.Combine(Dir, "kernel.log")); } }
        public string Changes { get { return Read(Path.Combine(Farm, ".changes.log")); } }
        public string Log { get { return Read(Path.Combine(Temp, "SHPIO.log")); } }
        public bool WithFarm = true;

        public Sandbox()
        {
            Directory.CreateDirectory(Farm);
            Directory.CreateDirectory(Temp);
        }

        /// <summary>
        /// Writes a file of the farm (or, with a leading "..", of the sandbox).
        /// </summary>
        public string Put(string relative, string content)
        {
            // GetFullPath resolves a leading ".." so a path can leave the farm, and missing parent
            // folders are created first.
            string path = Path.GetFullPath(Path.Combine(Farm, relative));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public string Get(string relative)
        {
            return Read(Path.Combine(Farm, relative));
        }

        private static string Read(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string FindUp(string relative)
        {
            // Walks from the test binaries' folder through each parent until GetDirectoryName
            // returns null at the root, so out/SHPIO.exe is found in any folder above the build
            // output.
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, relative)))
                    return Path.Combine(dir, relative);
            throw new FileNotFoundException(relative);
        }

        public Process Start(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + FindUp("out/SHPIO.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = Dir;
            // With WithFarm false, the farm points at a nofarm folder that the sandbox never
            // creates.
            info.EnvironmentVariables["SHAREPOINT_FARM"] = WithFarm ? Farm : Path.Combine(Dir, "nofarm");
            info.EnvironmentVariables["EKRN_LOG"] = Path.Combine(Dir, "kernel.log");
            info.EnvironmentVariables["EKRN_COMMAND"] = CommandFile;
            info.EnvironmentVariables["TMPDIR"] = Temp;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            return Process.Start(info);
        }

        public string Output;

        public int Run(params string[] args)
        {
            using (Process p = Start(args))
            {
                Output = p.StandardOutput.ReadToEnd();
                // Standard error is read and discarded so that pipe is drained, and output is read
                // fully before the wait.
                p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "SHPIO did not end");
                return p.ExitCode;
            }
        }

        public void WaitForKernelLog(string pattern)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then asserts, so a timeout fails
            // with the log shown.
            for (int i = 0; i < 300 && !Regex.IsMatch(KernelLog, pattern); i++)
                Thread.Sleep(100);
            Assert.Matches(pattern, KernelLog);
        }

        public void Dispose()
        {
            // Cleanup failures are ignored so they cannot fail an otherwise passing test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
