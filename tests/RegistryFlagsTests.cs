/*
 * Checks that RegistryUtility and RSS_API read the install path, image folders and feature
 * switches from the local-machine registry, by setting values and asserting what each reader
 * returns.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Utility;
using Xunit;

namespace Tests
{
    public class RegistryFlagsTests : RegistryTestBase
    {
        [Fact]
        public void RegistryUtilityReadsTheAppPathAndTheImageFolders()
        {
            // Ends with a separator because GetAppPath is expected to return the install folder in
            // exactly this form.
            string install = Path.Combine(Path.GetTempPath(), "millecu-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(install);
            try
            {
                using (RegistryKey cu = Registry.LocalMachine.CreateSubKey(@"Software\Teltaza\MilleCU\2.0"))
                {
                    // Worked case: an APPPATH of install + MilleCommon2.0\progetto gives back
                    // install, while a path under a folder that doesn't exist gives null.
                    cu.SetValue("APPPATH", install + "MilleCommon2.0" + Path.DirectorySeparatorChar + "progetto");
                    Assert.Equal(install, RegistryUtility.GetAppPath());
                    cu.SetValue("APPPATH", install + "manca");
                    Assert.Null(RegistryUtility.GetAppPath());
                }
                RegistryKey opzioni = RegistryUtility.GetRegKeyOpzioni();
                opzioni.SetValue("FotogrammiRaggiUNO", @"D:\Foto");
                // The expected split of this value is D:\UNO, an empty entry from the double
                // semicolon, and E:\DUE, all upper-cased, with no entry for the trailing
                // semicolon.
                opzioni.SetValue("ImageAdditionalPath", @"d:\uno;;e:\Due;");

                Assert.Equal(@"D:\Foto", RegistryUtility.GetMainImagePathFromRegistry());
                Assert.Equal(new[] { @"D:\UNO", "", @"E:\DUE" }, RegistryUtility.ImageAdditionalPaths());
            }
            finally
            {
                Directory.Delete(install, true);
            }
        }

        [Fact]
        public void RssFlagsAreOffUntilTheRegistrySwitchesThemOn()
        {
            // With none of the values set, all three switches read as off.
            Assert.False(RSS_API.ModalitaPortatileAttiva());
            Assert.False(RSS_API.LocalRssAttiva());
            Assert.False(RSS_API.IsExtendedEnabled());

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Millennium-Teltaza"))
            {
                // "NO" and "true" leave both switches off; only "Si" and "1" below turn them on.
                key.SetValue("PRC_modalità_portatile", "NO");
                key.SetValue("localrrs", "true");
                Assert.False(RSS_API.ModalitaPortatileAttiva());
                Assert.False(RSS_API.LocalRssAttiva());

                key.SetValue("PRC_modalità_portatile", "Si");
                key.SetValue("localrrs", "1");
                // The extended switch is read from the Gestore_Invio_Ricezione subkey.
                key.CreateSubKey("Gestore_Invio_Ricezione").SetValue("Millewin_Extended_Enable", "1");
                Assert.True(RSS_API.ModalitaPortatileAttiva());
                Assert.True(RSS_API.LocalRssAttiva());
                Assert.True(RSS_API.IsExtendedEnabled());
            }
        }
    }
}
