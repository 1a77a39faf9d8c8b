// Stand-in for the converter's update tool (WSKUpdateTool.exe) and for the converter itself, a
// device that is not to be had here. It takes the calls that FWUpdateHelper makes,
//     WSKUpdateTool.exe [COM] -Check|-Update <HKEY_CURRENT_USER\...>
// and answers them through that registry key. The simulated converter's firmware version is kept
// in the user's local application data, since the tool folder is copied afresh at each start.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace WSKUpdateTool
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // The COM port is left out when no converter was found.
                if (args.Length == 2 || args.Length == 3)
                {
                    string strMode = args[args.Length - 2];
                    string strRegData = args[args.Length - 1];

                    // Bin\Version.ini holds the target version as Version=0x....
                    string strIniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bin", "Version.ini");
                    string strTargetVersion = File.ReadAllLines(strIniFile).Select(l => l.Trim()).First(l => l.StartsWith("Version=0x")).Substring("Version=0x".Length);

                    string strVersionFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WSKUpdateTool", "FirmwareVersion.txt");

                    if (strMode == "-Check")
                    {
                        // A converter that was never updated has a version below the target.
                        string strVersion = File.Exists(strVersionFile)
                            ? File.ReadAllText(strVersionFile).Trim()
                            : (Convert.ToInt32(strTargetVersion, 16) - 1).ToString("X" + strTargetVersion.Length);
                        Microsoft.Win32.Registry.SetValue(strRegData, "FirmwareVersion", strVersion);
                        return 0;
                    }

                    if (strMode == "-Update")
                    {
                        for (int nProgress = 10; nProgress <= 100; nProgress += 10)
                        {
                            Microsoft.Win32.Registry.SetValue(strRegData, "UpdateProgress", nProgress);
                            Thread.Sleep(300);
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(strVersionFile));
                        File.WriteAllText(strVersionFile, strTargetVersion);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }

            return 1;
        }
    }
}
