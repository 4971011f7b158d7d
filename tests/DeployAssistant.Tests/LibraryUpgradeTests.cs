/*
 * Checks the library-upgrade helpers against the XML files shipped beside the test binaries and
 * against the machine registry. One test swaps Upgrade.xml for a file with no library node and
 * writes the shipped text back in a finally block. The registry test deletes the Software subtree
 * it uses before and after, then builds keys step by step to see how IsOldVersion and IsCommercial
 * respond.
 */
using System;
using System.IO;
using GarneVel.DeployAssistant.LibraryUpgrade;
using Microsoft.Win32;
using Xunit;

namespace DeployAssistant.Tests
{
    public class LibraryUpgradeTests
    {
        public LibraryUpgradeTests() => AppEnvironment.Ensure();

        [Fact]
        public void ShippedFilesGiveTheInstallCommandAndTheUpgradeRange()
        {
            // A known product gives its install switch, an unknown one gives null, and an empty
            // one gives an empty string.
            Assert.Equal("/TYPE=commercial", XmlHelper.GetInstallCommand(true, "Commercial"));
            Assert.Null(XmlHelper.GetInstallCommand(true, "Unknown"));
            Assert.Equal(string.Empty, XmlHelper.GetInstallCommand(true, ""));

            Assert.False(XmlHelper.CompareVersion(true, new Version(1, 0, 0, 5)));
            Assert.True(XmlHelper.CompareVersion(true, new Version(1, 0, 1, 0)));
            Assert.True(XmlHelper.CompareVersion(false, new Version(1, 0, 0, 5)));
            Assert.False(XmlHelper.IsForceUpdate(true));
        }

        [Fact]
        public void UpgradeFileWithoutTheLibraryNodeAllowsTheUpgradeAndForcesNothing()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Upgrade.xml");
            var shipped = File.ReadAllText(file);
            try
            {
                // Other carries ForceUpdating="1", so IsForceUpdate staying false shows that only
                // the library node counts.
                File.WriteAllText(file, "<config><Other ForceUpdating=\"1\" /></config>");
                Assert.True(XmlHelper.CompareVersion(true, new Version(1, 0, 0, 5)));
                Assert.False(XmlHelper.IsForceUpdate(true));
            }
            finally
            {
                File.WriteAllText(file, shipped);
            }
        }

        [Fact]
        public void OldVersionAndCommercialFollowTheMachineRegistry()
        {
            const string machineInfo = @"Software\CALTETIX\MachineInfo";
            const string npSpeed = @"Software\CALTETIX\NPSpeed";
            try
            {
                // The false argument lets the delete pass quietly when the subtree is absent.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\CALTETIX", false);
                Assert.True(RegistryHelper.IsOldVersion());
                Assert.False(RegistryHelper.IsCommercial());

                using (var key = Registry.LocalMachine.CreateSubKey(machineInfo))
                {
                    key.SetValue("ProductName", "Consumer");
                    key.SetValue("ProductFamily", "Commercial");
                }
                // ProductName and ProductFamily alone still count as old; adding a Coefficient
                // value named after the ProductName makes it not old.
                Assert.True(RegistryHelper.IsOldVersion());
                Assert.True(RegistryHelper.IsCommercial());

                using (var key = Registry.LocalMachine.CreateSubKey(npSpeed + @"\PowerSavingMode\Coefficient"))
                {
                    key.SetValue("Consumer", "1.2");
                }
                Assert.False(RegistryHelper.IsOldVersion());

                Registry.LocalMachine.DeleteSubKeyTree(npSpeed);
                using (var key = Registry.LocalMachine.CreateSubKey(machineInfo))
                {
                    key.SetValue("ProductVersion", "2.1");
                    key.SetValue("ProductFamily", "consumer");
                }
                Assert.False(RegistryHelper.IsOldVersion());
                Assert.False(RegistryHelper.IsCommercial());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\CALTETIX", false);
            }
        }
    }
}
