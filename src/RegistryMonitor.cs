using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Controls;

namespace ConverterFWTool
{
    /// <summary>
    /// Raises RegistryChanged on a background thread after each value write under the key or its
    /// subkeys.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool bWatchSubtree, uint dwNotifyFilter, IntPtr hEvent, bool fAsynchronous);

        private const uint REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private const uint REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        private const uint REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        private const uint REG_NOTIFY_CHANGE_SECURITY = 0x00000008;

        private readonly Microsoft.Win32.RegistryKey registryKey;
        private readonly Thread monitorThread;
        private bool disposed = false;
        private bool stopMonitoring = false;

        public event EventHandler RegistryChanged;

        public RegistryMonitor(Microsoft.Win32.RegistryKey key)
        {
            registryKey = key;
            monitorThread = new Thread(MonitorRegistry);
            monitorThread.IsBackground = true;
        }

        public void Start()
        {
            monitorThread.Start();
        }

        /// <summary>
        /// The call waits until a change occurs, so Stop only takes effect after the next change
        /// arrives. A failed call (it returns a Win32 error code, 0 on success), such as on a
        /// closed or deleted key, or a wake-up after Stop ends the loop without raising
        /// RegistryChanged.
        /// </summary>
        private void MonitorRegistry()
        {
            IntPtr keyHandle = registryKey.Handle.DangerousGetHandle();
            while (!stopMonitoring)
            {
                if (0 != RegNotifyChangeKeyValue(keyHandle, true, REG_NOTIFY_CHANGE_LAST_SET, IntPtr.Zero, false) || stopMonitoring)
                    break;

                RegistryChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Stop()
        {
            stopMonitoring = true;
        }

        /// <summary>
        /// The key is closed here, so this monitor must not be used after Dispose.
        /// </summary>
        public void Dispose()
        {
            Stop();
            registryKey?.Close();
            disposed = true;
        }
    }
}
