/*
 * Copies a fixed list of DLLs from the current working directory into an install folder, which is
 * read from the registry or else built under Program Files. Main gets the folder from
 * GetInstallPath, creates it, then copies each file, overwriting any existing copy. The first
 * IOException kills the running bridge processes, sets restartRequired and retries that same file
 * once. Later IO failures are only logged. Once a kill has been attempted and the bridge
 * executable exists in the install folder, it is started again.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;

namespace LibraryUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            var path = GetInstallPath();

            try
            {
                // If GetInstallPath returned null, this throws and the catch below ends the run.
                Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                PrintLog($"unable to locate install path:{e.Message}");
                return;
            }

            var restartRequired = false;
            PrintLog("install new library version");
            for (var index = 0; index < mLibraryList.Length; index++)
            {
                var library = mLibraryList[index];
                // A relative name resolves against the working directory, not the executable's
                // folder.
                if (File.Exists(library))
                {
                    try
                    {
                        var installPath = Path.Combine(path, library);
                        File.Copy(library, installPath, true);

                        PrintLog($"installed {library}!");
                    }
                    catch (IOException e)
                    {
                        PrintLog($"failed to install {library}: {e.Message}");
                        // Only the first IOException triggers the kill and retry. Every later IO
                        // failure, including a failed retry, is logged and that file is skipped.
                        if(!restartRequired)
                        {
                            PrintLog("kill LGBridge and try again!");
                            var processList = Process.GetProcessesByName("LGBridge");
                            foreach(var p in processList)
                            {
                                try
                                {
                                    p.Kill();
                                    p.WaitForExit(1000);
                                }
                                catch (Exception ex)
                                {
                                    PrintLog(ex.Message);
                                }
                            }
                            restartRequired = true;
                            // Undoes the loop increment so the same file is retried. For example,
                            // a failure at index 2 sets it to 1, and the loop brings it back to 2.
                            index--;
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        PrintLog($"failed to install {library}: {e.Message}");
                    }
                }
                else
                {
                    PrintLog($"{library} not exists!");
                }
            }

            var lgBridgePath = Path.Combine(path, "LGBridge.exe");
            // restartRequired is set even when no matching process was found, so the bridge is
            // started whenever a kill was attempted.
            if (restartRequired && File.Exists(lgBridgePath))
            {
                try
                {
                    PrintLog("open killed SELSALIO Bridge...");
                    Process.Start(lgBridgePath);
                }
                catch (Exception e)
                {
                    PrintLog(e.Message);
                }
            }
        }

        private static void PrintLog(string message)
        {
            Trace.WriteLine($"LGAirDriveInstaller: {message}");
        }

        private static string GetInstallPath()
        {
            // The 32-bit registry view key is tried first, then the native key.
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\SELSALIO Electronics\SELSALIO Bridge\1.0")
                ?? Registry.LocalMachine.OpenSubKey(@"Software\SELSALIO Electronics\SELSALIO Bridge\1.0"))
            {
                // A key without a "Path" value falls back to the default path.
                var value = key?.GetValue("Path");
                if(value != null){
                    return value.ToString();
                }
            }

            PrintLog("no path in registry! use default path!");
            try
            {
                // On 64-bit Windows this variable names the 32-bit Program Files folder. Where it
                // is absent, the standard Program Files folder is used.
                var programPath = Environment.GetEnvironmentVariable("PROGRAMFILES(X86)")
                    ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                return Path.Combine(programPath, @"SELSALIO Electronics\SELSALIO Bridge");
            }
            catch (Exception e)
            {

                PrintLog(e.Message);
                // A null result makes Main stop at directory creation.
                return null;
            }
        }

        static string[] mLibraryList =
        {
            "LibCommonUtil.dll",
            "LibDeviceManager.dll",
            "LibHTTP.dll",
            "LibRemoteAccess.dll",
            "LibP2P.dll",
            "LibLGAirDrive.dll",
            "LibWPDInterface.dll",
            "SQLite.Interop.dll",
            "System.Data.SQLite.dll",
            "libMPC_v3.dll",
            "libmpc_v2.dll",
            "LibMPC.dll",
        };
    }
}
