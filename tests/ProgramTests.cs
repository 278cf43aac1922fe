/*
 * These xUnit tests start LibraryUpdater.exe under mono as a separate process, with a file-based
 * registry, a redirected trace log and a chosen Program Files (x86) folder, then check the log
 * text and the files left on disk. Each test instance gets a fresh temp directory whose "run"
 * subfolder, used as the working directory, holds "new" copies of LibHTTP.dll and
 * LibRemoteAccess.dll. SetPath writes registry values before Run, and StartStandIn copies a helper
 * executable to keep a file busy or act as the running bridge.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace LibraryUpdater.Tests
{
    public class ProgramTests
    {
        const string Wow = @"Software\Wow6432Node\SELSALIO Electronics\SELSALIO Bridge\1.0";
        const string Plain = @"Software\SELSALIO Electronics\SELSALIO Bridge\1.0";
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "run"));
            File.WriteAllText(Path.Combine(dir, "run", "LibHTTP.dll"), "new");
            File.WriteAllText(Path.Combine(dir, "run", "LibRemoteAccess.dll"), "new");
        }

        void SetPath(string key, string path)
        {
            // Mirrors the mono registry layout: the Plain key becomes
            // reg/LocalMachine/software/selsalio electronics/selsalio bridge/1.0, holding a string
            // value named Path.
            var folder = Directory.CreateDirectory(Path.Combine(dir, "reg", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'))).FullName;
            File.WriteAllText(Path.Combine(folder, "values.xml"), $"<values><value name=\"Path\" type=\"string\">{path}</value></values>");
        }

        string Run(string programFiles = null, string user = null)
        {
            var updater = Path.Combine(Bin, "LibraryUpdater.exe");
            // With a user, runuser -u user -- mono starts the updater under that account.
            var info = new ProcessStartInfo(user == null ? "mono" : "runuser", user == null ? updater : $"-u {user} -- mono {updater}") { UseShellExecute = false, WorkingDirectory = Path.Combine(dir, "run") };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Trace output is written to dir/log, which Run returns once the process exits.
            info.EnvironmentVariables["MONO_TRACE_LISTENER"] = Path.Combine(dir, "log");
            // Unless overridden, the default install location lies under dir/pf.
            info.EnvironmentVariables["PROGRAMFILES(X86)"] = programFiles ?? Path.Combine(dir, "pf");
            using (var p = Process.Start(info))
                p.WaitForExit();
            return File.ReadAllText(Path.Combine(dir, "log"));
        }

        Process StartStandIn(string path)
        {
            // The running copy keeps the file at path in use.
            File.Copy(Path.Combine(Bin, "LGBridge"), path);
            return Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InstallsIntoRegistryPathPreferringWow6432Node(bool wowKey)
        {
            if (wowKey) SetPath(Wow, Path.Combine(dir, "wow"));
            SetPath(Plain, Path.Combine(dir, "plain"));
            // With the Wow key present, the plain folder is never created, which the last
            // assertion checks.
            var install = Directory.CreateDirectory(Path.Combine(dir, wowKey ? "wow" : "plain")).FullName;
            File.WriteAllText(Path.Combine(install, "LibHTTP.dll"), "old");

            var log = Run();

            Assert.Contains("LGAirDriveInstaller: installed LibHTTP.dll!", log);
            Assert.Contains("LGAirDriveInstaller: LibP2P.dll not exists!", log);
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "LibHTTP.dll")));
            Assert.Equal(wowKey, !Directory.Exists(Path.Combine(dir, "plain")));
        }

        [Fact]
        public void InstallsIntoCreatedDefaultFolderWithoutRegistryKey()
        {
            var log = Run();

            Assert.Contains("no path in registry! use default path!", log);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "pf", "SELSALIO Electronics", "SELSALIO Bridge", "LibHTTP.dll")));
        }

        [Fact]
        public void EndsWithoutCopyingWhereDefaultFolderCannotBeCreated()
        {
            var programFiles = Path.Combine(dir, "file");
            // A plain file at this path makes creating the default folder beneath it fail.
            File.WriteAllText(programFiles, "");

            var log = Run(programFiles);

            Assert.Contains("unable to locate install path:", log);
            Assert.DoesNotContain("install new library version", log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void KillsBridgeHoldingLibraryRetriesOnceAndRestartsIt(bool killDenied)
        {
            var install = Directory.CreateDirectory(Path.Combine(dir, "install")).FullName;
            SetPath(Wow, install);
            var bridgePath = Path.Combine(install, "LGBridge.exe");
            var held = StartStandIn(Path.Combine(install, "LibHTTP.dll"));
            var bridge = StartStandIn(bridgePath);
            try
            {
                if (killDenied)
                {
                    // Run as nobody, which may write these files but not kill the bridge run by root.
                    File.WriteAllText(Path.Combine(dir, "log"), "");
                    // Opens the whole tree to every user so that nobody can write the log and
                    // install files.
                    Process.Start("chmod", $"-R a+rwx {dir}").WaitForExit();
                }
                var log = Run(user: killDenied ? "nobody" : null);

                // Exactly two failure lines: the first attempt and the single retry after the
                // kill.
                Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("LGAirDriveInstaller: failed to install LibHTTP.dll")));
                Assert.Contains("kill LGBridge and try again!", log);
                Assert.Contains("installed LibRemoteAccess.dll!", log);
                Assert.Contains("open killed SELSALIO Bridge...", log);
                // When the kill is denied, the original bridge keeps running.
                Assert.Equal(!killDenied, bridge.HasExited);
                // Either way, an LGBridge process started from bridgePath must be running
                // afterwards.
                Assert.Contains(Process.GetProcessesByName("LGBridge"), p => p.MainModule.FileName == bridgePath);
            }
            finally
            {
                held.Kill();
                foreach (var p in Process.GetProcessesByName("LGBridge").Where(p => !p.HasExited))
                    p.Kill();
            }
        }
    }
}
