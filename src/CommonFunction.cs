/*
 * Static helpers for loading an image file into a WPF Image control, reading INI values through
 * the Win32 profile API, copying a directory tree, killing processes, deleting a directory and
 * probing whether a file is locked. DeleteDirectory can first kill processes through
 * DeleteProcess. CopyDirectory and DeleteProcess report problems through WriteLogSimple, so they
 * rely on Startup.m_strLogFile. The two log writers share one lock, so threads of this process
 * append whole lines one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace ConverterFWTool
{
    public class CommonFunction
    {
        /// <summary>
        /// Shared by both log writers, so only one thread of this process has the log file open for
        /// appending at a time.
        /// </summary>
        private static readonly object _logLocker = new object();

        /// <summary>
        /// Win32 INI reader used by ReadIniFile. It copies the value into the caller's buffer, or
        /// copies the default when the key is absent.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern long GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public static bool UpdateImage(System.Windows.Controls.Image sender, string name)
        {
            try
            {
                // The path is a plain concatenation of Startup._Image_path and name with no
                // separator inserted, and it must be absolute for the Uri below.
                if (File.Exists(Startup._Image_path + name))
                {
                    Uri uri = new System.Uri(Startup._Image_path + name, UriKind.Absolute);
                    sender.Source = new BitmapImage(uri);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure returns false and leaves Source unchanged, including a path that
                // cannot form an absolute Uri.
                return false;
            }
        }

        /// <summary>
        /// INI檔讀檔
        /// </summary>
        /// <param name="section">區域名稱</param>
        /// <param name="key">項目名稱</param>
        /// <param name="defaultVale">預設值</param>
        /// <param name="filePath">檔案路徑</param>
        /// <returns>內容</returns>
        public static string ReadIniFile(string section, string key, string defaultVale, string filePath)
        {
            // With a 1024-character buffer the result holds at most 1023 characters, so longer
            // values come back truncated.
            StringBuilder temp = new StringBuilder(1024);
            GetPrivateProfileString(section, key, defaultVale, temp, 1024, filePath);
            return temp.ToString();
        }

        /// <summary>
        /// 拷貝整個檔案夾
        /// </summary>
        /// <param name="sourceDir">原始檔案夾</param>
        /// <param name="targetDir">目標檔案夾</param>
        /// <param name="PIDs">可輸入需先將PID釋放</param>
        /// <param name="isRoot">遞迴的時候不要建立根目錄資料夾</param>
        public static void CopyDirectory(string sourceDir, string targetDir, List<int> PIDs = null, bool isRoot = false)
        {
            // A missing source throws before the try block. A top-level call therefore throws to
            // the caller, while a recursive call's throw is caught and logged by its parent.
            if (Directory.Exists(sourceDir) == false)
            {
                throw new DirectoryNotFoundException("Copy tools directory not found: " + sourceDir);
            }

            if (Directory.Exists(targetDir) == false)
            {
                Directory.CreateDirectory(targetDir);
            }

            // 只有是 root 才會要求複製原始檔根目錄的資料夾名稱至目標檔案夾內然後再繼續複製
            if (isRoot == true)
            {
                // The trailing separator is trimmed because GetFileName finds no folder name in a
                // path ending with one. For example, source C:\data\tools\ with target D:\out
                // copies into D:\out\tools.
                string rootName = Path.GetFileName(sourceDir.TrimEnd(Path.DirectorySeparatorChar));
                string rootPath = Path.Combine(targetDir, rootName);

                if (Directory.Exists(rootPath) == false)
                    Directory.CreateDirectory(rootPath);

                targetDir = rootPath;
            }

            // Errors at this level are logged, not rethrown. A failure skips the remaining files
            // and subfolders of this folder, and a parent call carries on with its next subfolder.
            try
            {
                //將檔案全部複製過去
                foreach (string item in Directory.GetFiles(sourceDir))
                {
                    string destFile = Path.Combine(targetDir, Path.GetFileName(item));
                    File.Copy(item, destFile, true);
                }

                //對目錄做遞迴複製
                foreach (string folder in Directory.GetDirectories(sourceDir))
                {
                    string desDir = Path.Combine(targetDir, Path.GetFileName(folder));
                    // The recursive call keeps the default isRoot of false, so each subfolder maps
                    // straight to its counterpart under the target already chosen.
                    CopyDirectory(folder, desDir);
                }
            }
            catch (Exception ex)
            {
                WriteLogSimple(string.Format("Copy file error: {0}", ex), "CommonFunction");
            }
        }

        /// <summary>
        /// 資料夾刪除(含其中所有檔案)
        /// </summary>
        /// <param name="directoryPath">資料夾的完整路徑</param>
        /// <param name="PIDs">需先將PID刪除輸入此PID-List</param>
        /// <returns></returns>
        public static bool DeleteDirectory(string directoryPath, List<int> PIDs = null)
        {
            try
            {
                // Listed processes are killed first so that files they hold can be deleted. A
                // fixed one-second pause follows before deletion.
                if ((PIDs != null) && (PIDs.Count() > 0))
                {
                    DeleteProcess(PIDs);
                    System.Threading.Thread.Sleep(1000);
                }

                // A directory that does not exist counts as success.
                if (Directory.Exists(directoryPath))
                    Directory.Delete(directoryPath, true);
            }
            catch (Exception ex)
            {
                // Any exception, such as a file still in use, returns false. Part of the tree may
                // already be gone by then.
                return false;
            }
            return true;
        }

        /// <summary>
        /// 檢查檔案是否可順利寫入(不被鎖定)
        /// </summary>
        /// <param name="filePath">input file path</param>
        /// <returns></returns>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                // Opening with FileShare.None fails if any other handle is open on the file.
                using (FileStream fs = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                // Every exception counts as locked, so a missing file or denied access also
                // returns true.
                return true;
            }

            return false;
        }

        /// <summary>
        /// 殺掉指定PID
        /// </summary>
        /// <param name="PIDs"></param>
        public static void DeleteProcess(List<int> PIDs)
        {
            int err_pid = 0;
            // An empty list does nothing. Each PID is handled on its own, so one failure does not
            // stop the rest.
            if (PIDs.Count > 0)
            {
                foreach (int pid in PIDs)
                {
                    err_pid = pid;
                    try
                    {
                        System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(pid);
                        p.Kill();
                        p.WaitForExit();
                        WriteLogSimple(string.Format("Kill process, PID: {0}", pid), "CommonFunction");
                    }
                    catch (ArgumentException ae)
                    {
                        // GetProcessById throws ArgumentException when no process has this ID, for
                        // example one that has already exited.
                        WriteLogSimple(string.Format("Process not found, PID: {0}", err_pid), "CommonFunction");
                    }
                    catch (Exception ex)
                    {
                        // Other failures, such as access being denied on Kill, are logged and the
                        // loop moves on.
                        WriteLogSimple(string.Format("Kill process error, PID: {0} -error: {1}", err_pid, ex), "CommonFunction");
                    }
                }
            }
        }

        /// <summary>
        /// WriteLog Aync 
        /// </summary>
        /// <param name="strLog"></param>
        /// <param name="strCategory"></param>
        /// <returns></returns>
        public async static Task WriteLogAsync(string strLog, string strCategory = "CommonFunction")
        {
            // The timestamp is taken once, so a line written after retries still carries the time
            // of the call.
            string strDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            int maxRetryCount = 5; // 設定最大重試次數
            int retryDelayMilliseconds = 1000; // 設定每次重試之間的延遲時間（毫秒）

            // Up to five attempts are made, with a one-second sleep between them and none after
            // the last. If all five fail, the line is dropped.
            for (int retryCount = 0; retryCount < maxRetryCount; retryCount++)
            {
                try
                {
                    lock (_logLocker)
                    {
                        // Appends to the log file, creating it if absent. The write completes
                        // here, inside the lock, before the writer is disposed.
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Startup.m_strLogFile, true))
                        {
                            sw.WriteLine(String.Format("[{0} {1} {2}] {3}", strDateTime,
                                                                                AppDomain.GetCurrentThreadId(),
                                                                                strCategory, strLog));
                            break; // 如果成功寫入檔案，跳出迴圈
                        }
                    }
                }
                catch (IOException ex)
                {
                    // Only IOException is retried; any other exception leaves the loop and faults
                    // the returned task. The sleep runs outside the lock, so other threads can log
                    // during the wait.
                    Console.WriteLine(String.Format("WriteLogAsync error: {0}", ex));

                    // If an IOException occurs, wait for a certain interval before retrying
                    if (retryCount < maxRetryCount - 1)
                        Thread.Sleep(retryDelayMilliseconds);
                }
            }
        }

        /// <summary>
        /// WriteLog Simple
        /// </summary>
        /// <param name="strLog"></param>
        /// <param name="strCategory"></param>
        /// <returns></returns>
        public static void WriteLogSimple(string strLog, string strCategory = "CommonFunction")
        {
            // Uses the same line format, lock and retry scheme as WriteLogAsync, but as a plain
            // void method.
            string strDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            int maxRetryCount = 5; // 設定最大重試次數
            int retryDelayMilliseconds = 1000; // 設定每次重試之間的延遲時間（毫秒）

            for (int retryCount = 0; retryCount < maxRetryCount; retryCount++)
            {
                try
                {
                    lock (_logLocker)
                    {
                        using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Startup.m_strLogFile, true))
                        {
                            sw.WriteLine(String.Format("[{0} {1} {2}] {3}", strDateTime,
                                                                            AppDomain.GetCurrentThreadId(),
                                                                            strCategory, strLog));
                        }
                    }
                    // The break comes after the using block, so the writer is disposed and the
                    // line flushed before the loop ends.
                    break; // 如果操作成功，跳出重試循環
                }
                catch (IOException ex)
                {
                    Console.WriteLine(String.Format("WriteLogSimple error: {0}", ex));

                    // If an IOException occurs, wait for a certain interval before retrying
                    if (retryCount < maxRetryCount - 1)
                        Thread.Sleep(retryDelayMilliseconds);
                }
            }
        }
    }
}
