/*
 * Static helpers that read named values under HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE and write
 * them under HKEY_CURRENT_USER. Each reports success as a bool and catches any exception,
 * returning false. Readers fill a ref argument, so the caller's initial value stays when the value
 * is absent. Writers create the subkey when it is missing, and the two delete methods remove
 * either a whole subtree or a single value.
 */
using System;
using System.Windows;

namespace ConverterFWTool
{
    public class Registry
    {
        /// <summary>
        /// Returns false when the subkey cannot be opened. A missing value still returns true with
        /// strResult unchanged, so a caller passing "default" gets "default" back. Non-string
        /// values come back through ToString.
        /// </summary>
        public static bool GetRegistryValueCU(string strSubKey, string strValueName, ref string strResult)
        {
            try
            {
                // Opened read-only (writable is false), so only read access is needed.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, false);
                if (key != null)
                {
                    object objResult = key.GetValue(strValueName);
                    if (objResult != null)
                        strResult = objResult.ToString();
                    key.Close();
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A value that cannot be converted to int throws, which is caught, so the method returns
        /// false; the key is closed before the conversion.
        /// </summary>
        public static bool GetRegistryValueCU(string strSubKey, string strValueName, ref int nResult)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, false);
                if (key != null)
                {
                    object objResult = key.GetValue(strValueName);
                    key.Close();
                    if (objResult != null)
                        nResult = Convert.ToInt32(objResult);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same contract as the current-user string reader, but against HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool GetRegistryValueLM(string strSubKey, string strValueName, ref string strResult)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strSubKey, false);
                if (key != null)
                {
                    object objResult = key.GetValue(strValueName);
                    if (objResult != null)
                        strResult = objResult.ToString();
                    key.Close();
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as the current-user int reader, but against HKEY_LOCAL_MACHINE; here too the key is
        /// closed before the conversion.
        /// </summary>
        public static bool GetRegistryValueLM(string strSubKey, string strValueName, ref int nResult)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strSubKey, false);
                if (key != null)
                {
                    object objResult = key.GetValue(strValueName);
                    key.Close();
                    if (objResult != null)
                        nResult = Convert.ToInt32(objResult);
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the subkey writable, and creates it along with any missing parent keys when it is
        /// absent. A string is stored as REG_SZ.
        /// </summary>
        public static bool WriteRegistryValueCU(string strSubKey, string strValueName, string strValue)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, true);
                if (key == null)
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(strSubKey);
                key.SetValue(strValueName, strValue);
                key.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The int overload stores the value as REG_DWORD.
        /// </summary>
        public static bool WriteRegistryValueCU(string strSubKey, string strValueName, int nValue)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, true);
                if (key == null)
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(strSubKey);
                key.SetValue(strValueName, nValue);
                key.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Overload for other value types. With the default Unknown kind the registry type is
        /// inferred from the value, while a value that does not fit an explicit kind throws, which
        /// returns false. A string or int argument binds to the more specific overloads above.
        /// </summary>
        public static bool WriteRegistryValueCU(string strSubKey, string strValueName, object strValue, Microsoft.Win32.RegistryValueKind registryValueKind = Microsoft.Win32.RegistryValueKind.Unknown)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, true);
                if (key == null)
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(strSubKey);
                key.SetValue(strValueName, strValue, registryValueKind);
                key.Close();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the subkey and everything under it. A subkey that does not exist makes
        /// DeleteSubKeyTree throw, so the method returns false.
        /// </summary>
        public static bool DeleteRegistrySubKeyValueCU(string strSubKey)
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(strSubKey);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing subkey is not an error and returns true. A missing value makes DeleteValue
        /// throw, which returns false.
        /// </summary>
        public static bool DeleteRegistryValueCU(string strSubKey, string strValueName)
        {
            try
            {
                // The using closes the key even when DeleteValue throws for a missing value.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strSubKey, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(strValueName);
                        key.Close();
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
