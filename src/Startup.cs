/*
 * Entry point that reads switches, prepares log and data folders, picks a UI language, keeps a
 * single running instance through a named mutex, and then runs the WPF App. Language selection
 * fills two static dictionaries, langRd for the chosen language and langRdDefault for English, and
 * LoadLanguage reads a key from the first and falls back to the second. GetLanguage prefers a
 * registry language mapped through an ini file over the OS UI culture, and its result also sets
 * bLatinLanguage, which LoadFont uses to pick a Latin or CJK font. Main must run before the other
 * members, since they read the statics it sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Media;
using System.Reflection;
using ConverterFWTool.Properties;
using System.Globalization;

namespace ConverterFWTool
{
    public class Startup
    {
        /// <summary>
        /// English dictionary loaded in Main; LoadLanguage falls back to it when langRd lacks a
        /// key.
        /// </summary>
        public static ResourceDictionary langRdDefault = null;
        public static ResourceDictionary langRd = null;

        [DllImport("User32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        private const int SW_RESTORE = 9;

        public static string m_strToolsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WSKUpdateTool");
        /// <summary>
        /// Per-user temp folder named after APP_NAME; m_strConfigFile is built under it.
        /// </summary>
        public static string m_strTempDirectory = Path.Combine(Path.GetTempPath(), APP_NAME);
        public static string m_strModulePath;

        public static string _Image_path;

        public static string m_strProgramDataFolder;

        public static string m_strConfigFile;

        public static string m_strLogFolder;
        public static string m_strLogFile;
        private static string m_strLang;

        /// <summary>
        /// Starts true and is cleared in Main only for zh_CN, zh_TW, ja and ko; LoadFont and
        /// IsLatinLanguage read it.
        /// </summary>
        private static bool bLatinLanguage = true;
        public static bool bCheck = false;
        public static bool bUpdate = false;

        /// <summary>
        /// Kept in a static field so the named mutex stays referenced for the whole run of the app.
        /// </summary>
        private static Mutex s_Mutex;

        [STAThread]

        public static void Main(string[] args)
        {
            // Switches match exactly and case-sensitively, so -Check is ignored; repeats only set
            // the same flag again, and other arguments are skipped.
            for (int i = 0; i < args.Length; i++)
            {
                String strParam = args[i];

                if (String.Compare(strParam, "-check") == 0 || String.Compare(strParam, "/check") == 0)
                {
                    bCheck = true;
                }

                if (String.Compare(strParam, "-update") == 0 || String.Compare(strParam, "/update") == 0)
                {
                    bUpdate = true;
                }
            }

            try
            {
                m_strModulePath = System.AppDomain.CurrentDomain.BaseDirectory;

                // The folder is built one level at a time under the common application data
                // folder, creating each level if missing; existing folders are left as they are.
                m_strProgramDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create);
                m_strProgramDataFolder += @"\HTC";
                Directory.CreateDirectory(m_strProgramDataFolder);
                m_strProgramDataFolder += @"\ViveSoftware";
                Directory.CreateDirectory(m_strProgramDataFolder);
                m_strProgramDataFolder += @"\ViveHub";
                Directory.CreateDirectory(m_strProgramDataFolder);

                m_strLogFolder = Path.Combine(m_strProgramDataFolder, APP_NAME);
                Directory.CreateDirectory(m_strLogFolder);
                m_strLogFolder = Path.Combine(m_strLogFolder, "Log");
                Directory.CreateDirectory(m_strLogFolder);

                // One log file per start, named by local time to the second in yyyyMMdd_HHmmss
                // form.
                m_strLogFile = Path.Combine(m_strLogFolder, "Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");

                var strResourceString = "/ConverterFWTool;component/Lang/en.xaml";
                // Loaded before the chosen language so LoadLanguage always has an English
                // fallback.
                langRdDefault = Application.LoadComponent(new Uri(strResourceString, UriKind.Relative)) as ResourceDictionary;

                try
                {
                    m_strLang = GetLanguage();
                    // The language code names the XAML file directly, so a code with no matching
                    // dictionary makes LoadComponent throw and the catch below switches to en.
                    var strResourceMatchingSelectedCulture = "/ConverterFWTool;component/Lang/" + m_strLang + ".xaml";
                    langRd = Application.LoadComponent(new Uri(strResourceMatchingSelectedCulture, UriKind.Relative)) as ResourceDictionary;

                }
                catch (Exception ex)
                {
                    // Logs the failure and retries with English; an error in this retry is not
                    // caught by this inner handler.
                    CommonFunction.WriteLogSimple(string.Format("ERROR: {0}", ex), "Startup");
                    m_strLang = "en";
                    var strResourceMatchingSelectedCulture = "/ConverterFWTool;component/Lang/" + m_strLang + ".xaml";
                    langRd = Application.LoadComponent(new Uri(strResourceMatchingSelectedCulture, UriKind.Relative)) as ResourceDictionary;

                }

                // These four codes use CJK fonts; any other code, including the en fallback, keeps
                // bLatinLanguage true.
                if(m_strLang.Equals("zh_CN") || m_strLang.Equals("zh_TW") || m_strLang.Equals("ja") || m_strLang.Equals("ko"))
                {
                    bLatinLanguage = false;
                }

                // Resolves to the temp folder above plus WSKUpdateTool\Bin\Version.ini.
                m_strConfigFile = Path.Combine(m_strTempDirectory, "WSKUpdateTool", "Bin", "Version.ini");

                _Image_path = m_strModulePath + @"Assets\";

                bool bStartApp = false;
                bool bCreatedNew;

                //取得GUID
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false);
                string guid = ((GuidAttribute)attributes.First()).Value;
                // Mutex named by the assembly GUID and owned at creation; bCreatedNew is false
                // when another process already created it, and then the App is never run and Main
                // just returns.
                s_Mutex = new Mutex(true, guid, out bCreatedNew);

                //取得程式路徑
                String strExecutingFilePath = Assembly.GetExecutingAssembly().Location;
                FileVersionInfo oFileVersion = FileVersionInfo.GetVersionInfo(strExecutingFilePath);

                CommonFunction.WriteLogSimple("Start Converter Firmware Tool\r\n" +
                                "Executing File Path: " + strExecutingFilePath + "\r\n" +
                                "Product Version: " + oFileVersion.ProductVersion + "\r\n" +
                                "File Version: " + oFileVersion.FileVersion + "\r\n", "CommonFunction");
                //互斥同時，繼續檢查其他應用程式實例是否正在執行
                if (bCreatedNew)
                {
                    bStartApp = true;
                }

                if (bStartApp)
                {
                    App oApplication = new App();
                    // Replaces the App's resources with the selected dictionary; App.OnStartup
                    // then merges English into it.
                    oApplication.Resources = langRd;
                    oApplication.Run();
                }
            }
            catch (ObjectDisposedException ex)
            {
                // Only these two exception types are logged here; any other one thrown in Main
                // leaves the method.
                CommonFunction.WriteLogSimple(string.Format("ERROR ObjectDisposedException: {0}", ex), "Startup");
            }
            catch (ArgumentOutOfRangeException ex)
            {
                CommonFunction.WriteLogSimple(string.Format("ERROR ArgumentOutOfRangeException: {0}", ex), "Startup");
            }

        }

        /// <summary>
        /// Returns the code used both to name a Lang XAML file and to pick a font, checking a
        /// registry override first and the OS UI culture second; any exception yields en.
        /// </summary>
        static string GetLanguage()
        {
            string sys_language = "en";

            try
            {
                // The parent culture is used, so "zh-TW" arrives here as "zh-Hant" and "es-US" as
                // "es"; US Spanish is therefore told apart by the UI culture's own name.
                CultureInfo ci = CultureInfo.CurrentUICulture.Parent;
                string strValue = string.Empty;

                string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "SteamLanguageMapping.ini");

                // A registry value counts only if the Config mapping ini has a key of that name in
                // its Language section; the UNKNOWN default means no mapping, and then the OS
                // culture decides.
                bool bResult = Registry.GetRegistryValueCU(STEAM_REG_LANGUAGE_PATH, "Language", ref strValue);
                if(bResult)
                {
                    string strLang = CommonFunction.ReadIniFile("Language", strValue, "UNKNOWN", strPath);
                    if(String.Compare(strLang, "UNKNOWN") != 0)
                    {
                        sys_language = strLang;
                        return sys_language;
                    }
                }

                // Example: UI culture zh-CN has parent zh-Hans and gives zh_CN; zh-TW has parent
                // zh-Hant and gives zh_TW; any other Chinese parent also gives zh_TW.
                if (ci.TwoLetterISOLanguageName == "zh")
                {
                    if (ci.Name == "zh-CHS" || //https://store.steampowered.com/ 遊戲標籤
                        ci.Name == "zh-CN" ||
                        ci.Name == "zh-Hans" ||
                        ci.Name == "zh-Hans-HK" ||
                        ci.Name == "zh-Hans-MO" ||
                        ci.Name == "zh-SG")
                    {
                        sys_language = "zh_CN";
                    }
                    else if (ci.Name == "zh-CHT" || //https://store.steampowered.com/ 遊戲標籤
                             ci.Name == "zh-Hant" ||
                             ci.Name == "zh-HK" || //Hongkong現在不使用
                             ci.Name == "zh-MO" || //Macau 現在不使用
                             ci.Name == "zh-TW") //https://store.steampowered.com/ 遊戲標籤
                    {
                        sys_language = "zh_TW";
                    }
                    else//default
                    {
                        sys_language = "zh_TW";
                    }
                }
                else if (ci.TwoLetterISOLanguageName == "es")
                {
                    // Every Spanish culture has parent es here, so only the full UI culture name
                    // separates es-US from the rest.
                    if (CultureInfo.CurrentUICulture.Name == "es-US")
                    {
                        sys_language = "es-US";
                    }
                    else
                    {
                        sys_language = "es"; //西班牙文代碼zh-ES 用es
                    }
                }
                else
                {
                    // Example: fr-FR has parent fr and gives fr; a neutral UI culture has the
                    // invariant culture as parent, giving iv.
                    sys_language = ci.TwoLetterISOLanguageName;
                }
            }
            catch
            {
                sys_language = "en";
            }
            return sys_language;
        }

        /// <summary>
        /// Also names the temp folder and the log folder.
        /// </summary>
        public const string APP_NAME = "ConverterFWTool";

        public const string STEAM_REG_LANGUAGE_PATH = @"SOFTWARE\Valve\Steam";
        /// <summary>
        /// Looks a key up in langRd, then in langRdDefault; a missing key reads as null, and if
        /// langRd is null the thrown exception also routes to the English lookup. A key absent from
        /// both makes ToString throw on null, so the result is an empty string.
        /// </summary>
        public static string LoadLanguage(string strKey)
        {
            try
            {
                if (langRd[strKey] != null)
                {
                    return langRd[strKey].ToString();
                }
                else
                {
                    return langRdDefault[strKey].ToString();
                }
            }
            catch
            {
                try
                {
                    return langRdDefault[strKey].ToString();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Chooses a font embedded under the Font folder: Roboto for Latin languages, otherwise a
        /// Noto Sans face for the code GetLanguage returns at this call, falling back to Roboto
        /// when that code is none of the four.
        /// </summary>
        static public System.Windows.Media.FontFamily LoadFont()
        {
            try
            {
                if (bLatinLanguage)
                {
                    return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Roboto");
                }
                try
                {
                    switch (GetLanguage())
                    {
                        case "zh_CN":
                            return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Noto Sans SC");
                        case "zh_TW":
                            return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Noto Sans TC");
                        case "ja":
                            return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Noto Sans JP");
                        case "ko":
                            return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Noto Sans KR");
                    }
                }
                catch (Exception)
                {
                    // An error while choosing the CJK face yields a default FontFamily rather than
                    // Roboto.
                    return new System.Windows.Media.FontFamily();
                }
            }
            catch
            {
                return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Roboto");
            }
            return new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/"), "./Font/#Roboto");
        }

        public static String GetAppLanguage()
        {
            // Null until Main has chosen a language.
            return m_strLang;
        }

        public static bool IsLatinLanguage()
        {
            return bLatinLanguage;
        }
    }
}
