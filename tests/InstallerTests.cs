/*
 * Checks the installer's package step and its licence gate. The package step is reached through
 * reflection because InstallPackage is private to the wizard's form. The first install must lay
 * out every file in the installer's own Required list. A second install must move the earlier
 * bundle into a sibling backup folder and leave only a fresh bundle. The licence test refuses a
 * typed code and confirms nothing is stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SelsaVel.Navisworks.MELSALIX.Tests
{
    /// <summary>The installer's package step, reached as its wizard calls it, and the licence gate.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Passing true makes a missing installer assembly fail at type load instead of yielding
        /// null.
        /// </summary>
        static readonly Type Installer = Type.GetType("ReviewsDemoInstaller, ReviewsDemoInstaller", true);

        static void Install(string root)
        {
            var install = Installer.GetNestedType("InstallerForm", BindingFlags.NonPublic).GetMethod("InstallPackage", BindingFlags.NonPublic | BindingFlags.Static);
            // The arguments are the plugins root and the bundle folder inside it. Unwrapping
            // TargetInvocationException lets the test see the installer's own exception type.
            try { install.Invoke(null, new object[] { root, Path.Combine(root, "WelmeLioTrial.bundle") }); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        [Fact]
        public void InstallLaysOutEveryRequiredFileAndBacksUpTheEarlierInstall()
        {
            string root = Path.Combine(Host.Folder(), "ApplicationPlugins");
            Install(root);
            var required = (string[])Installer.GetField("Required", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (string file in required) Assert.True(File.Exists(Path.Combine(root, "WelmeLioTrial.bundle", file)), file);
            // This marker exists only in the first install, so finding it later shows which copy a
            // folder holds.
            File.WriteAllText(Path.Combine(root, "WelmeLioTrial.bundle", "anterior.txt"), "primera instalación");
            Install(root);
            // Backups go to WelmeLioBackups beside the plugins root, and Single requires exactly
            // one backup after two installs.
            string backup = Directory.GetDirectories(Path.Combine(Path.GetDirectoryName(root), "WelmeLioBackups")).Single();
            Assert.True(File.Exists(Path.Combine(backup, "anterior.txt")));
            Assert.False(File.Exists(Path.Combine(root, "WelmeLioTrial.bundle", "anterior.txt")));
            // Nothing else is left in the root, so the backup was not placed inside it.
            Assert.Equal(new[] { "WelmeLioTrial.bundle" }, Directory.GetDirectories(root).Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void LicenceCodeIsRefusedAndNotStored()
        {
            string stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeTor", "ReviewsDemo", "licencia.bin");
            // Deleting any stored licence makes EnsureActive show its activation form.
            if (File.Exists(stored)) File.Delete(stored);
            bool active = true;
            // The handler types the code into the form that has a text box and clicks Activar, and
            // closes any form without one, such as the message that follows.
            var seen = Host.Answer(() => active = ReviewsDemoLicense.EnsureActive(), f =>
            {
                var code = f.Controls.OfType<TextBox>().FirstOrDefault();
                if (code == null) { f.Close(); return; }
                code.Text = "CT-2026-0001"; f.Controls.OfType<Button>().Single(b => b.Text == "Activar").PerformClick();
            });
            Assert.False(active);
            // The activation form is seen first, followed by one message form.
            Assert.Equal(new[] { "Activar CybeTor Reviews", "CybeTor Reviews" }, seen.ToArray());
            Assert.False(File.Exists(stored));
        }
    }
}
