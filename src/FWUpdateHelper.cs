/*
 * Drives an external firmware tool for a headset. The tool is launched hidden with a COM port, a
 * mode flag and a registry path, and it reports back by writing values under that registry subkey.
 * Checking and reading the version wait for the tool to exit and then read FirmwareVersion from
 * the subkey. Updating also watches the subkey for UpdateProgress changes on a background task.
 * Results go out through two static events, so subscribers should attach before calling the check
 * and update methods. The instance constructor fills the static target version that CheckFWVersion
 * compares against; until it runs the target is null, which Convert.ToInt32 reads as 0.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ConverterFWTool
{
    public class FWUpdateHelper
    {
        public enum UpdateFW_Result
        {
            Unsuccessful = 0,
            Successful,
            Processing,
        }

        /// <summary>
        /// Reported as the first argument of FWCheckingStatusEvent; CheckFWVersion raises
        /// NeedToUpdate, SameVersion or GeneralFailed.
        /// </summary>
        public enum CheckFW_Result
        {
            NeedToUpdate = 0,
            SameVersion,
            GeneralFailed,
            ConnectHeadsetFailed,
        }

        /// <summary>
        /// Hex digits without their two-character prefix. The field is static, so it is shared by
        /// all callers, and each new instance rereads it from the config file.
        /// </summary>
        private static string m_TargetVersion;
        /// <summary>
        /// Firmware Version (alias with Internal Code)
        /// </summary>
        public static string TargetVersion { get { return m_TargetVersion; } }

        /// <summary>
        /// All tool paths sit under the temp directory from Startup and are fixed when the class is
        /// first used.
        /// </summary>
        private static string m_WorkingDirectory = Path.Combine(Startup.m_strTempDirectory, "WSKUpdateTool");
        public static string WorkingDirectory { get { return m_WorkingDirectory; } }

        private static string m_ToolFileName = Path.Combine(Startup.m_strTempDirectory, "WSKUpdateTool", "WSKUpdateTool.exe");
        public static string FileName { get { return m_ToolFileName; } }

        /// <summary>
        /// CheckToolsFile searches only the top level of this folder for .bin files.
        /// </summary>
        private static string m_BinFileDirectory = Path.Combine(Startup.m_strTempDirectory, "WSKUpdateTool", "Bin");

        /// <summary>
        /// strFWVersion carries the version read from the registry, or an empty string when none
        /// was read.
        /// </summary>
        public delegate void FWCheckingStatusEventHandler(CheckFW_Result checkFW_Result, string strFWVersion = "");
        public static event FWCheckingStatusEventHandler FWCheckingStatusEvent;

        /// <summary>
        /// nProgress is the last UpdateProgress value. bFinish marks the final call, and bResult
        /// means something only then. bStartFake is set only on the call made right after the tool
        /// starts.
        /// </summary>
        public delegate void FWUpdatingStatusEventHandler(int nProgress, bool bFinish = false, bool bResult = false, bool bStartFake = false);
        public static event FWUpdatingStatusEventHandler FWUpdatingStatusEvent;

        public FWUpdateHelper()
        {
            try
            {
                m_TargetVersion = CommonFunction.ReadIniFile("Version", "Version", "", Startup.m_strConfigFile);
                // Drops the first two characters, so a config value such as 0x0105 is stored as
                // 0105. If the value is shorter than two characters, Substring throws and the
                // catch logs it, leaving the unstripped string in the field.
                m_TargetVersion = m_TargetVersion.Substring(2);

                WriteLogSimple("Update Target Version = 0x" + m_TargetVersion);
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Object initialized error: {0}", ex));
            }
        }

        /// <summary>
        /// Check Firmware Update Bin and Update Tool is exist in file directory
        /// </summary>
        public static bool CheckToolsFile()
        {
            // Returns true only when the tool exe exists and the Bin folder holds at least one
            // .bin file. A missing Bin folder or an empty match list throws inside the try and
            // ends as false.
            try
            {
                if (true == File.Exists(m_ToolFileName))
                {
                    string[] filterFileNames;
                    filterFileNames = Directory.GetFiles(m_BinFileDirectory, "*.bin", SearchOption.TopDirectoryOnly);

                    // Only the first match is logged and checked; with several .bin files, which
                    // one comes first depends on the order the file system returns.
                    if (true == File.Exists(filterFileNames[0]))
                    {
                        WriteLogSimple("Use bin file: " + filterFileNames[0]);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Check Tools File Error: {0}", ex));
            }

            return false;
        }

        /// <summary>
        /// Check Headset Firmware Version
        /// </summary>
        /// <param name="strCom"></param>
        public static void CheckFWVersion(string strCom)
        {
            // Stays GeneralFailed unless the hex comparison below succeeds, so a parse error still
            // raises the event with GeneralFailed and the version string.
            string version = "";
            CheckFW_Result checkFW_Result = CheckFW_Result.GeneralFailed;

            try
            {
                string strRegData = "HKEY_CURRENT_USER\\SOFTWARE\\RensaRa\\WSKUpdateTool";
                string strSubRegPath = "SOFTWARE\\RensaRa\\WSKUpdateTool";

                // The tool gets three space-separated arguments: the port, the mode, and the full
                // registry path where it writes its result.
                string strArguments = string.Format("{0} {1} {2}", strCom, "-Check", strRegData);

                // Clearing the subkey first means a FirmwareVersion left by an earlier run cannot
                // be taken as this run's answer.
                Registry.DeleteRegistrySubKeyValueCU(strSubRegPath);
                WriteLogSimple("Delete registry subkey value: " + strSubRegPath);

                ProcessStartInfo procStartInfo = new ProcessStartInfo(m_ToolFileName, strArguments);
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // If Process.Start returns null, no event is raised, so subscribers get no result
                // for this call.
                Process proc = Process.Start(procStartInfo);
                if (proc != null)
                {
                    // The id is registered with MainWindow while the tool runs and removed once it
                    // exits.
                    MainWindow.AddToolsProccess(proc.Id);
                    proc.WaitForExit();
                    MainWindow.RemoveToolsProccess(proc.Id);

                    WriteLogSimple(string.Format("Check ExitCode: {0}", proc.ExitCode));

                    // Only exit code 0 leads to reading the registry; any other code is reported
                    // as GeneralFailed with an empty version.
                    if (0 == proc.ExitCode)
                    {
                        Registry.GetRegistryValueCU(strSubRegPath, "FirmwareVersion", ref version);
                        if (false == string.IsNullOrEmpty(version))
                        {
                            WriteLogSimple("Check Success: version=0x" + version);

                            try
                            {
                                // Both strings are parsed as hex, so leading zeros do not matter:
                                // 0105 and 105 both give 261 and count as SameVersion.
                                int nCurrentVersion = Convert.ToInt32(version, 16);
                                int nTargetVersion = Convert.ToInt32(m_TargetVersion, 16);
                                if (nCurrentVersion == nTargetVersion)
                                {
                                    checkFW_Result = CheckFW_Result.SameVersion;
                                    WriteLogSimple("Check result: Same Version");
                                }
                                else
                                {
                                    checkFW_Result = CheckFW_Result.NeedToUpdate;
                                    WriteLogSimple("Check result: Need To Update");
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteLogSimple(string.Format("Check Firmware Version Error: {0}", ex));
                            }

                            // Sits outside the inner try, so a parse failure is still reported,
                            // with GeneralFailed.
                            FWCheckingStatusEvent.Invoke(checkFW_Result, version);
                        }
                        else
                        {
                            WriteLogSimple("Check version null");

                            WriteLogSimple("Check Fail");
                            FWCheckingStatusEvent.Invoke(CheckFW_Result.GeneralFailed, version);
                        }
                    }
                    else
                    {
                        WriteLogSimple("Check Fail");
                        FWCheckingStatusEvent.Invoke(CheckFW_Result.GeneralFailed, version);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Check Error: {0}", ex));
                FWCheckingStatusEvent.Invoke(CheckFW_Result.GeneralFailed, version);
            }
        }

        /// <summary>
        /// Update Headset Firmware Version
        /// </summary>
        /// <param name="strCom"></param>
        /// <param name="strFWVersion"></param>
        public static void UpdateFWVersion(string strCom, string strFWVersion)
        {
            // nProgress is written by the registry callback on another thread and read here when
            // raising the final events, so those events carry the last reported value.
            int nProgress = 0;
            string strSubRegPath;
            string strMonitorKey;
            // These flags are captured by the monitor task's closures and are the only signalling
            // between that task and this method.
            bool bStartMonitorProgress = false;
            bool bUpdateFinish = false;

            try
            {
                string strRegData = "HKEY_CURRENT_USER\\SOFTWARE\\RensaRa\\WSKUpdateTool";

                strSubRegPath = "SOFTWARE\\RensaRa\\WSKUpdateTool";
                strMonitorKey = "UpdateProgress";

                string strArguments = string.Format("{0} {1} {2}", strCom, "-Update", strRegData);

                // Clearing also removes any UpdateProgress value from a previous run, so the first
                // change seen belongs to this update.
                Registry.DeleteRegistrySubKeyValueCU(strSubRegPath);
                WriteLogSimple("Delete registry subkey value: " + strSubRegPath);

                ProcessStartInfo procStartInfo = new ProcessStartInfo(m_ToolFileName, strArguments);
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // If Process.Start throws, control reaches the catch before the monitor task is
                // created, so no background loop is left waiting.
                Process process = Process.Start(procStartInfo);

                // This loop retries until the tool has created the subkey, since it can only be
                // watched once it exists, and gives up once the update has finished.
                var updateMonitor = Task.Run(() =>
                {
                    while (false == bStartMonitorProgress && false == bUpdateFinish)
                    {
                        // Opened writable on each pass. A null key means the tool has not created
                        // the subkey yet, and the loop tries again at once.
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubRegPath, true))
                        {
                            if (null != key)
                            {
                                var monitor = new RegistryMonitor(key);
                                monitor.RegistryChanged += (sender, e) =>
                                {
                                    // Reads through the same key held open by the using block,
                                    // which stays open until the inner loop ends.
                                    var value = key.GetValue(strMonitorKey);
                                    if (null != value)
                                    {
                                        // Convert.ToInt32 accepts either a DWORD or a numeric
                                        // string value here.
                                        nProgress = Convert.ToInt32(value);
                                        FWUpdatingStatusEvent?.Invoke(nProgress, false, false, false);
                                    }
                                };

                                monitor.Start();
                                // Setting this ends the outer retry loop once the inner loop
                                // returns, so the monitor is created and started only once.
                                bStartMonitorProgress = true;

                                WriteLogSimple("Start to monitor update progress");

                                // This loop holds the key and the monitor open until the main
                                // thread sets bUpdateFinish after the tool exits. The flag is read
                                // with Volatile.Read so the check is not hoisted out of the loop.
                                do
                                {
                                }
                                while (false == Volatile.Read(ref bUpdateFinish));

                                // Stopped while the key is still open, before the using block
                                // disposes it.
                                monitor.Stop();
                                WriteLogSimple("Stop to monitor update progress");
                            }
                        }
                    }
                });

                if (process != null)
                {
                    MainWindow.AddToolsProccess(process.Id);
                    // The view model runs its fake progress until the tool reports real progress.
                    FWUpdatingStatusEvent?.Invoke(nProgress, false, /* bResult = */ false, /* bStartFake = */ true);
                    // Blocks the calling thread until the tool exits; progress keeps arriving
                    // through the monitor task meanwhile.
                    process.WaitForExit();
                    
                    WriteLogSimple(string.Format("Update ExitCode: {0}", process.ExitCode));

                    // Set before the final events, so the monitor task is told to stop as the
                    // result is reported.
                    bUpdateFinish = true;
                    MainWindow.RemoveToolsProccess(process.Id);

                    // Exit code 0 is the only success; the final event carries bFinish true and
                    // takes bResult from this test.
                    if (0 == process.ExitCode)
                    {
                        WriteLogSimple("Update Success");
                        FWUpdatingStatusEvent?.Invoke(nProgress, true, /* bResult = */ true, /* bStartFake = */ false);
                    }
                    else
                    {
                        WriteLogSimple("Update Fail");
                        FWUpdatingStatusEvent?.Invoke(nProgress, true, /* bResult = */ false, /* bStartFake = */ false);
                    }
                }
                else
                {
                    // If no process was started, the monitor task is released so it stops waiting
                    // for the subkey.
                    bUpdateFinish = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception reports a finished, failed update with the progress reached so
                // far.
                WriteLogSimple(string.Format("Update Error: {0}", ex));
                FWUpdatingStatusEvent?.Invoke(nProgress, true, /* bResult = */ false, /* bStartFake = */ false);
            }
        }

        
        /// <summary>
        /// Runs the same -Check call as CheckFWVersion without comparing or raising events. Returns
        /// the hex FirmwareVersion string, or an empty string when the tool is not started, exits
        /// non-zero, writes no value or an exception occurs.
        /// </summary>
        public static async Task<string> GetVersion(string strCom)
        {
            var currentVersion = "";

            try
            {
                string strRegData = "HKEY_CURRENT_USER\\SOFTWARE\\RensaRa\\WSKUpdateTool";
                
                string strSubRegPath = "SOFTWARE\\RensaRa\\WSKUpdateTool";

                string strArguments = string.Format("{0} {1} {2}", strCom, "-Check", strRegData);

                Registry.DeleteRegistrySubKeyValueCU(strSubRegPath);
                WriteLogSimple("Delete registry subkey value: " + strSubRegPath);

                ProcessStartInfo procStartInfo = new ProcessStartInfo(m_ToolFileName, strArguments);
                procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // The wait for the tool runs on a thread-pool thread, so an awaiting caller is not
                // blocked.
                await Task.Run(() =>
                {
                    Process proc = Process.Start(procStartInfo);
                    if (proc != null)
                    {
                        MainWindow.AddToolsProccess(proc.Id);
                        proc.WaitForExit();
                        MainWindow.RemoveToolsProccess(proc.Id);

                        WriteLogSimple(string.Format("Get ExitCode: {0}", proc.ExitCode));

                        if (0 == proc.ExitCode)
                        {
                            Registry.GetRegistryValueCU(strSubRegPath, "FirmwareVersion", ref currentVersion);
                            if (false == string.IsNullOrEmpty(currentVersion))
                            {
                                WriteLogSimple("Get Success: version=0x" + currentVersion);
                            }
                            else
                            {
                                WriteLogSimple("Get version null");
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Get Error: {0}", ex));
            }

            return currentVersion;
        }

        /// <summary>
        /// Null messages are logged as empty strings, tagged with this class name.
        /// </summary>
        private static void WriteLogSimple(string log)
        {
            CommonFunction.WriteLogSimple(log ?? "", "FWUpdateHelper");
        }
    }
}
