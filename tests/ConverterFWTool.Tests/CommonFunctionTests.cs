/*
 * Tests the CommonFunction file helpers inside a scratch folder under the system temp path, named
 * with a fresh GUID so that runs cannot collide. xUnit builds a new instance for each test and
 * calls Dispose afterwards, which deletes the folder and everything left in it.
 */
using System;
using System.IO;
using Xunit;

namespace ConverterFWTool.Tests
{
    public class CommonFunctionTests : IDisposable
    {
        private readonly string strTemp = Path.Combine(Path.GetTempPath(), "ConverterFWTool.Tests." + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Directory.Delete throws on a missing folder, so this check stops a test that failed
            // early from raising a second error.
            if (Directory.Exists(strTemp))
                Directory.Delete(strTemp, true);
        }

        [Fact]
        public void CopyDirectoryNestsTheRootFolder()
        {
            string strSource = Path.Combine(strTemp, "WSKUpdateTool");
            Directory.CreateDirectory(Path.Combine(strSource, "Bin"));
            File.WriteAllText(Path.Combine(strSource, "WSKUpdateTool.exe"), "new");
            File.WriteAllText(Path.Combine(strSource, "Bin", "Version.ini"), "[Version]");

            // The target already holds a WSKUpdateTool.exe with other content, which the copy is
            // expected to replace.
            string strTarget = Path.Combine(strTemp, "Temp");
            Directory.CreateDirectory(Path.Combine(strTarget, "WSKUpdateTool"));
            File.WriteAllText(Path.Combine(strTarget, "WSKUpdateTool", "WSKUpdateTool.exe"), "old");

            CommonFunction.CopyDirectory(strSource, strTarget, null, true);

            // The source folder's own name reappears under the target, giving
            // Temp\WSKUpdateTool\WSKUpdateTool.exe rather than Temp\WSKUpdateTool.exe.
            Assert.Equal("new", File.ReadAllText(Path.Combine(strTarget, "WSKUpdateTool", "WSKUpdateTool.exe")));
            Assert.True(File.Exists(Path.Combine(strTarget, "WSKUpdateTool", "Bin", "Version.ini")));

            string strTrailing = Path.Combine(strTemp, "Trailing");
            // A trailing separator on the source must not change the folder name taken from it.
            CommonFunction.CopyDirectory(strSource + Path.DirectorySeparatorChar, strTrailing, null, true);
            Assert.True(File.Exists(Path.Combine(strTrailing, "WSKUpdateTool", "WSKUpdateTool.exe")));

            // A missing source raises DirectoryNotFoundException rather than returning a status.
            Assert.Throws<DirectoryNotFoundException>(() => CommonFunction.CopyDirectory(Path.Combine(strTemp, "Missing"), strTarget, null, true));
        }

        [Fact]
        public void DeleteDirectoryRemovesTheFolder()
        {
            string strFolder = Path.Combine(strTemp, "WSKUpdateTool");
            Directory.CreateDirectory(Path.Combine(strFolder, "Bin"));
            File.WriteAllText(Path.Combine(strFolder, "Bin", "Version.ini"), "[Version]");

            Assert.True(CommonFunction.DeleteDirectory(strFolder));
            Assert.False(Directory.Exists(strFolder));
            // Deleting a folder that is already gone still reports success.
            Assert.True(CommonFunction.DeleteDirectory(strFolder));
        }

        [Fact]
        public void IsFileLockedWhileHeld()
        {
            Directory.CreateDirectory(strTemp);
            string strFile = Path.Combine(strTemp, "Version.ini");
            File.WriteAllText(strFile, "[Version]");

            // FileShare.None holds the file exclusively until the using block ends.
            using (FileStream fs = File.Open(strFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.True(CommonFunction.IsFileLocked(strFile));
            }
            Assert.False(CommonFunction.IsFileLocked(strFile));
            // A file that does not exist is also reported as locked.
            Assert.True(CommonFunction.IsFileLocked(Path.Combine(strTemp, "Missing.ini")));
        }
    }
}
