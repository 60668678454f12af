/*
 * Round-trips the maximum video length and the license key through Util's files in
 * CommonApplicationData, and checks how License treats a key that is not valid.
 */
using System;
using System.IO;
using EvneVel.Client;
using Xunit;

namespace EvneVel.Tests
{
    /// <summary>
    /// The settings panel's Save, as it calls Util and License. The files lie in the machine's
    /// CommonApplicationData, so whatever was there is put back afterwards.
    /// </summary>
    public class SettingsPanelTests : IDisposable
    {
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GALLENIA", "EvneVel");
        private static readonly string LicenseFile = Path.Combine(Folder, "License.xml");
        private static readonly string SettingsFile = Path.Combine(Folder, "Settings.xml");
        private readonly byte[] _license;
        private readonly byte[] _settings;

        public SettingsPanelTests()
        {
            // Makes sure the folder exists before the files are read, so Restore can write them
            // back.
            Util.CheckandCreateFolder();
            _license = File.Exists(LicenseFile) ? File.ReadAllBytes(LicenseFile) : null;
            _settings = File.Exists(SettingsFile) ? File.ReadAllBytes(SettingsFile) : null;
        }

        public void Dispose()
        {
            Restore(LicenseFile, _license);
            Restore(SettingsFile, _settings);
        }

        private static void Restore(string path, byte[] content)
        {
            if (content == null)
            {
                // A file that was absent before the test is removed again; File.Delete does
                // nothing if it is already gone.
                File.Delete(path);
            }
            else
            {
                File.WriteAllBytes(path, content);
            }
        }

        [Fact]
        public void MaxVideoLengthIsSavedAndReadBack()
        {
            Util.SaveSettings("45");
            Assert.Equal(45, Util.LoadSettings());

            // An empty value leaves the saved 45 in place, and 1000 reads back as 120.
            Util.SaveSettings("");
            Assert.Equal(45, Util.LoadSettings());

            Util.SaveSettings("1000");
            Assert.Equal(120, Util.LoadSettings());
        }

        [Fact]
        public void LicenseKeyThatDoesNotDecryptIsInvalid()
        {
            Util.SaveLicense("not-a-license-key");
            // The key is stored as written, inside a LicenseKey element.
            Assert.Contains("<LicenseKey>not-a-license-key</LicenseKey>", File.ReadAllText(LicenseFile));

            License.SetLicense("not-a-license-key");
            Assert.False(LicenseObject.IsLicensed);
            Assert.Equal("Invalid License", LicenseObject.LicensedTo);

            // An empty key does not overwrite the one already saved.
            Util.SaveLicense("");
            Assert.Contains("<LicenseKey>not-a-license-key</LicenseKey>", File.ReadAllText(LicenseFile));
        }
    }
}
