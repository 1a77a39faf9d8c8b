/*
 * Round-trips values through the Registry helpers for the current user, under a fresh GUID-named
 * subkey that Dispose deletes with its tree, with no error if it is gone.
 */
using System;
using Xunit;

namespace ConverterFWTool.Tests
{
    public class RegistryTests : IDisposable
    {
        private readonly string strSubKey = @"SOFTWARE\ConverterFWTool.Tests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(strSubKey, false);
        }

        [Fact]
        public void ClearedSubKeyReadsAsMissing()
        {
            string version = "";
            Assert.True(Registry.WriteRegistryValueCU(strSubKey, "FirmwareVersion", "1A2B"));
            Assert.True(Registry.GetRegistryValueCU(strSubKey, "FirmwareVersion", ref version));
            Assert.Equal("1A2B", version);

            Assert.True(Registry.DeleteRegistrySubKeyValueCU(strSubKey));

            // After the clear, the read returns false, unlike a missing value under a subkey that
            // still exists.
            Assert.False(Registry.GetRegistryValueCU(strSubKey, "FirmwareVersion", ref version));
        }

        [Fact]
        public void MissingValuesAndBadNumbers()
        {
            Registry.WriteRegistryValueCU(strSubKey, "UpdateProgress", "not a number");

            string version = "unchanged";
            // The subkey holds only UpdateProgress, so the missing value reads as true and the ref
            // argument stays unchanged.
            Assert.True(Registry.GetRegistryValueCU(strSubKey, "FirmwareVersion", ref version));
            Assert.Equal("unchanged", version);

            int nProgress = 0;
            // A stored text that is not a number fails the int read.
            Assert.False(Registry.GetRegistryValueCU(strSubKey, "UpdateProgress", ref nProgress));

            // Deleting under a missing subkey succeeds, while a missing value under an existing
            // subkey fails.
            Assert.True(Registry.DeleteRegistryValueCU(strSubKey + @"\Missing", "FirmwareVersion"));
            Assert.False(Registry.DeleteRegistryValueCU(strSubKey, "FirmwareVersion"));
        }
    }
}
