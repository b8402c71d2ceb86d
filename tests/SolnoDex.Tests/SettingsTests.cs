/*
 * Checks the settings file kept in the AppData folder TestBase points to. Values saved with
 * SaveDic are read back, and keys are removed by prefix. When the file or its cached bytes can't
 * be read, the data is recovered from a backup. Two tests clear or overwrite the private
 * settingsFileBytes cache by reflection so that LoadSettings meets the damaged data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolnoDex.Tests
{
    public class SettingsTests : TestBase
    {
        private static string SettingsFile => Path.Combine(AppData, "SolnoDex", "SolnoDex.cfg");

        [Fact]
        public void SavedSettingsAreReadBackAndRemovedByPrefix()
        {
            Utils.SaveDic(new Dictionary<string, string> { ["BTSPAPIKEY"] = "k", ["BTSPSECRET"] = "s", ["BYBTAPIKEY"] = "b" }, false);
            string id = Utils.GetAppID();

            Assert.Equal("k", Utils.LoadSettings()["BTSPAPIKEY"]);
            // The app id is the same on a second call.
            Assert.Equal(id, Utils.GetAppID());

            Utils.RemoveSettings("BTSP");
            Dictionary<string, string> dic = Utils.LoadSettings();
            Assert.False(dic.ContainsKey("BTSPAPIKEY") || dic.ContainsKey("BTSPSECRET"));
            Assert.Equal("b", dic["BYBTAPIKEY"]);
        }

        [Fact]
        public void DamagedFileIsReplacedByTheNewestBackup()
        {
            Utils.SaveDic(new Dictionary<string, string> { ["orders"] = "old" }, false);
            // The pause keeps the two saves apart in time, so the newest backup is the one holding
            // "new".
            System.Threading.Thread.Sleep(20);
            Utils.SaveDic(new Dictionary<string, string> { ["orders"] = "new" }, false);
            // The file is overwritten with bytes that can't be read, and the cache is dropped so
            // LoadSettings has to read the file.
            File.WriteAllBytes(SettingsFile, new byte[] { 1, 2, 3 });
            typeof(Utils).GetField("settingsFileBytes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);

            Assert.Equal("new", Utils.LoadSettings()["orders"]);
        }

        [Fact]
        public void CachedBytesThatCantBeReadAreReadAgainFromTheFile()
        {
            Utils.SaveDic(new Dictionary<string, string> { ["orders"] = "saved" }, false);
            // The newest backup is taken as the greatest file name matching *.cfg_*.
            string newestBackup = Directory.GetFiles(Path.GetDirectoryName(SettingsFile), "*.cfg_*").Max();
            typeof(Utils).GetField("settingsFileBytes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, new byte[] { 1, 2, 3 });

            Assert.Equal("saved", Utils.LoadSettings()["orders"]);
            // Reading past the bad cache leaves that backup in place.
            Assert.True(File.Exists(newestBackup));
        }
    }
}
