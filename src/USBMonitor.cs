/*
 * Polls a list of registered USB devices once a second on a background thread, asking WMI whether
 * a USB hub with the device's VID/PID is present and whether a PnP entity with that VID/PID
 * exposes a COM port. Each registered entry keeps the last count and COM presence it saw, and a
 * static event is raised only when one of these changes. The device list, its lock and both events
 * are static, so every instance shares them, while each instance starts its own polling thread in
 * the constructor. Dispose sets the stop flag and waits for that thread to finish.
 */
namespace ConverterFWTool

{
    using System;
    using Microsoft.Win32.SafeHandles;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.IO.Ports;
    using System.Management;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    //Monitor USB Event
    public class USBMonitor : IDisposable
    {
        public delegate void USBDeviceChangeEventHandler(string strDeviceName, int nDeviceFoundCount);
        public delegate void USBDeviceComEventHandler(string strDeviceName, bool bDeviceFound, string strCOM = "");
        /// <summary>
        /// Both events are raised on the polling thread while the shared list lock is held, so
        /// handlers run off the caller's thread and delay the rest of the pass.
        /// </summary>
        public static event USBDeviceComEventHandler USBDeviceComEvent;
        public static event USBDeviceChangeEventHandler USBDeviceChangeEvent;

        /// <summary>
        /// Per-device state kept between polls; the count starts at 0 and the COM flag at false, so
        /// the first pass raises events only for devices already attached.
        /// </summary>
        private class USBDeviceInfo
        {
            private string _strCOM = string.Empty;
            public USBDeviceInfo(string deviceName, string deviceVID, string devicePID)
            {
                DeviceName = deviceName;
                DeviceVID = deviceVID;
                DevicePID = devicePID;
            }
            public string DeviceName { get; private set; }
            public string DeviceVID { get; private set; }
            public string DevicePID { get; private set; }
            public int nDevicesFound { get; set; }
            public bool bDevicesFound { get; set; }
            public string strCOM { get { return _strCOM; } set { _strCOM = value; } }
        }
        private Thread ThreadWaitSystemEvent = null;
        /// <summary>
        /// Set only by Dispose; the loop checks it once per pass, so stopping can take up to one
        /// sleep plus one round of WMI queries.
        /// </summary>
        private bool threadStop = false;
        private static object m_USBListLocker = new object();
        /// <summary>
        /// Shared by all instances and guarded by m_USBListLocker, because the polling thread walks
        /// it while RegisterDevice may add to it.
        /// </summary>
        private static List<USBDeviceInfo> mDeviceList = new List<USBDeviceInfo>();
        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        public USBMonitor()
        {
            try
            {
                ThreadWaitSystemEvent = new System.Threading.Thread(FindUSBDevice);
                ThreadWaitSystemEvent.IsBackground = true;
                ThreadWaitSystemEvent.Start();
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Object initialized error: {0}", ex));
            }
        }

        /// <summary>
        /// The hub check and the COM check sit in separate try blocks, so a WMI failure in one
        /// still lets the other run for the same device.
        /// </summary>
        private void FindUSBDevice()
        {
            while (!threadStop)
            {
                lock (m_USBListLocker)
                {
                    foreach (var item in mDeviceList)
                    {
                        try
                        {
                            if (item != null)
                            {
                                var countFound = FindDevice(item.DeviceVID, item.DevicePID);
                                // For example, plugging a device in moves the count from 0 to 1
                                // and raises the event with 1; unplugging moves it back to 0 and
                                // raises it with 0.
                                if (item.nDevicesFound != countFound)
                                {
                                    item.nDevicesFound = countFound;
                                    USBDeviceChangeEvent?.Invoke(item.DeviceName, item.nDevicesFound);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLogSimple("[FindDevice]" + ex.ToString());
                        }
                        try
                        {
                            if (item != null)
                            {
                                bool bFound = false;
                                var strCom = FindDeviceCom(item.DeviceVID, item.DevicePID);
                                if (!string.IsNullOrEmpty(strCom)) bFound = true;

                                // Only a change in presence raises the event, so if a present
                                // device moves from COM3 to COM5, no event fires and strCOM keeps
                                // COM3.
                                if (item.bDevicesFound != bFound)
                                {
                                    item.strCOM = strCom;
                                    item.bDevicesFound = bFound;
                                    USBDeviceComEvent?.Invoke(item.DeviceName, item.bDevicesFound, item.strCOM);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLogSimple("[FindDeviceCom]" + ex.ToString());
                        }
                    }
                }
                // The sleep happens outside the lock, so RegisterDevice can add entries between
                // passes without waiting for a whole pass.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// No duplicate check is made; registering the same VID/PID twice gives two entries, and
        /// each raises its own events.
        /// </summary>
        public void RegisterDevice(string strDeviceName, string strVID, string strPID)
        {
            lock (m_USBListLocker)
            {
                mDeviceList.Add(new USBDeviceInfo(strDeviceName, strVID, strPID));
            }
        }

        /// <summary>
        /// Returns 0 or 1, because the loop stops at the first hub whose device ID contains
        /// "VID_x&amp;PID_y". The match is a case-sensitive substring test, so VID and PID must use
        /// the same hex case as the device ID. On an exception the error is logged and the count
        /// found so far is returned.
        /// </summary>
        public int FindDevice(string strVID, string strPID)
        {
            int nFindDevice = 0;

            ManagementObjectCollection managementObjectCollection = null;
            ManagementClass managementClass = null;
            try
            {
                managementClass = new ManagementClass("Win32_USBHub");
                managementObjectCollection = managementClass.GetInstances();
                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    string strDeviceId = managementObject["deviceid"].ToString();
                    string strSearch = "VID_" + strVID + "&PID_" + strPID;

                    if (strDeviceId.Contains(strSearch))
                    {
                        nFindDevice++;
                        managementObjectCollection.Dispose();
                        managementClass.Dispose();
                        break;
                    }
                    continue;
                }
            }
            catch (Exception ex)
            {
                if(managementObjectCollection != null)
                {
                    managementObjectCollection.Dispose();
                }

                if (managementClass != null)
                {
                    managementClass.Dispose();
                }

                USBMonitor.WriteLogSimple(ex.ToString());
                return nFindDevice;
            }
            finally
            {
                if (managementObjectCollection != null)
                {
                    managementObjectCollection.Dispose();
                }

                if (managementClass != null)
                {
                    managementClass.Dispose();
                }
            }   
            return nFindDevice;
        }

        #region Find COM
        /// <summary>
        /// Lists every PnP entity whose caption contains "(COM", keeps those whose DeviceID holds
        /// the VID/PID, and pulls the port name from the first caption. For example, "USB Serial
        /// Device (COM7)" gives "COM7". An empty string means no matching port was found.
        /// </summary>
        public static string FindDeviceCom(string strVID, string strPID)
        {
            string vid_pid = string.Format(@"VID_{0}&PID_{1}", strVID, strPID);
            string query = string.Format(@"SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'");
            using (var searcher = new ManagementObjectSearcher(query))
            {
                var portNames = SerialPort.GetPortNames();
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList().
                    Where(item => item["DeviceID"].ToString().Contains(vid_pid)).
                    Select(p => p["Caption"].ToString());
                // ToList has already run the query once, so Count and FirstOrDefault only walk the
                // in-memory list and do not query WMI again.
                var count = ports.Count();
                if (count > 0)
                {
                    string pattern = @"\((COM\d+)\)";
                    Match match = Regex.Match(ports.FirstOrDefault(), pattern);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
            return string.Empty;
        }
        #endregion

        private static void WriteLogSimple(string log)
        {
            CommonFunction.WriteLogSimple($"{log}", "USBMonitor");
        }

        /// <summary>
        /// Join blocks until the polling loop sees the stop flag, which can take about a second
        /// plus the time of the WMI queries.
        /// </summary>
        public void Dispose()
        {
            threadStop = true;
            if (ThreadWaitSystemEvent != null && ThreadWaitSystemEvent.IsAlive)
            {
                ThreadWaitSystemEvent.Join();
                WriteLogSimple("Thread wait system event (Join)");
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// Releases only the placeholder handle; the disposed flag turns repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                //Manage state (managed object)
                if (disposing)
                {
                    this.handle.Dispose();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called. It goes through Dispose(false), which releases
        /// nothing and does not set the stop flag.
        /// </summary>
        ~USBMonitor()
        {
            Dispose(false);
        }
    }
}
