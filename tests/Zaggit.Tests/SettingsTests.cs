/*
 * Checks Settings against a Settings.xml written straight into this process's isolated store. Each
 * test first overwrites that file and then opens Settings; the second test also reopens Settings
 * after disposing it, to read back what was stored.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Xunit;

namespace Zaggit.Tests
{
    public class SettingsTests
    {
        static SettingsTests()
        {
            // The isolated store of this process lies in a temporary folder, never the user's.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("zaggit-").FullName);
        }

        /// <summary>
        /// Replaces any Settings.xml left by the other test, since both tests share this process's
        /// one store.
        /// </summary>
        static void WriteSettingsXml(string text)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var writer = new StreamWriter(store.CreateFile("Settings.xml")))
                writer.Write(text);
        }

        [Fact]
        public void MissingKeyAndTextThatIsNoNumberReadZero()
        {
            // The file has a Port that is not a number and no Nosuch key, so both Retrieve calls
            // must fall back to zero.
            WriteSettingsXml("<root><Port>abc</Port></root>");
            using (var settings = new Settings())
            {
                Assert.Equal(0, settings.Retrieve("Port"));
                Assert.Equal(0, settings.Retrieve("Nosuch"));
            }
        }

        [Fact]
        public void StoreReplacesOrAddsValueThatNewSettingsReadsBack()
        {
            // Port starts at 9999, so reading 1234 back shows that Store replaced it, while
            // BeepOnMessage is missing and so must be added.
            WriteSettingsXml("<root><Port>9999</Port></root>");
            using (var settings = new Settings())
            {
                settings.Store("Port", 1234);
                settings.Store("BeepOnMessage", 3);
            }
            using (var settings = new Settings())
            {
                Assert.Equal(1234, settings.Retrieve("Port"));
                Assert.Equal(3, settings.Retrieve("BeepOnMessage"));
            }
        }
    }
}
