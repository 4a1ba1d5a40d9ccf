/*
 * Checks the apply-at-boot menu against both places it writes: the AutoPerformanceLevel value
 * under HKLM\Software\Msm7kCpuSpeed and a startup shortcut inside a temporary root made for each
 * test. The constructor points COREDLL_ROOT at that root before any form starts, and Dispose
 * removes the value and the root, so each test begins unconfigured. The second test shows the form
 * counts boot applying as configured only when the value and the shortcut both exist.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Msm7kClockGui.Tests
{
    /// <summary>
    /// Each test has the phone's folders in a temporary folder and removes the registry value.
    /// </summary>
    public class ApplyAtBootTests : IDisposable
    {
        private const string NotConfigured = "Currently not automatically applying cpu frequency at startup.";
        /// <summary>
        /// Each test instance gets a fresh random folder, so shortcut checks never see another
        /// test's file.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _shortcut;

        public ApplyAtBootTests()
        {
            Environment.SetEnvironmentVariable("COREDLL_ROOT", _root);
            _shortcut = Path.Combine(_root, "Windows/StartUp/Msm7kAutoCpuSpeed.lnk");
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Msm7kCpuSpeed"))
            {
                // Passing false keeps the delete quiet when a test never stored the value.
                key.DeleteValue("AutoPerformanceLevel", false);
            }
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        private static object StoredLevel()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Msm7kCpuSpeed"))
            {
                // Yields null both when the key is absent and when only the value is gone, which
                // the Assert.Null after disabling relies on.
                return key == null ? null : key.GetValue("AutoPerformanceLevel");
            }
        }

        [Fact]
        public void MenuWritesAndRemovesValueAndShortcut()
        {
            // Level 35 with scaling off is the level the menu is then expected to store.
            FormDriver.SetChip(35, false);
            using (MainForm form = FormDriver.Start())
            {
                MenuItem menuBoot = FormDriver.Get<MenuItem>(form, "menuBoot");
                Label status = FormDriver.Get<Label>(form, "lblBootStatus");
                menuBoot.PerformClick();
                Assert.Equal(35, StoredLevel());
                string target = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "Msm7kAutoCpuSpeed.exe");
                // The shortcut text must end with # followed by the quoted path of
                // Msm7kAutoCpuSpeed.exe in the program assembly's folder.
                Assert.EndsWith("#\"" + target + "\"", File.ReadAllText(_shortcut));
                Assert.Equal("Disable apply at boot", menuBoot.Text);
                Assert.EndsWith("apply performance level 35 at startup.", status.Text);

                menuBoot.PerformClick();
                Assert.Null(StoredLevel());
                Assert.False(File.Exists(_shortcut));
                Assert.Equal("Apply speed at boot", menuBoot.Text);
                Assert.Equal(NotConfigured, status.Text);
            }
        }

        [Fact]
        public void ValueWithoutShortcutIsNotConfigured()
        {
            FormDriver.SetChip(35, false);
            using (MainForm form = FormDriver.Start())
            {
                FormDriver.Get<MenuItem>(form, "menuBoot").PerformClick();
            }
            // Only the shortcut is removed; the registry value stays, as the next assertion
            // confirms.
            File.Delete(_shortcut);
            Assert.Equal(35, StoredLevel());
            using (MainForm form = FormDriver.Start())
            {
                Assert.Equal(NotConfigured, FormDriver.Get<Label>(form, "lblBootStatus").Text);
                Assert.Equal("Apply speed at boot", FormDriver.Get<MenuItem>(form, "menuBoot").Text);
            }
        }
    }
}
