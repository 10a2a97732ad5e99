/*
 * Tests how Config reads and writes its ini file in the test binaries' folder, how AE title
 * mappings without exactly one ampersand are dropped, and where Logger writes. Each test names its
 * own ini file, because the settings are static and shared.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Fendavia.Tests
{
    public class SettingsTests
    {
        private static string NewIni(string name)
        {
            // Deleting the file makes GetConfig start without one; GetConfig takes the name
            // without its extension.
            File.Delete(Path.Combine(AppContext.BaseDirectory, name + ".ini"));
            return name;
        }

        [Fact]
        public void GetConfigOnAMissingFileGivesTheDefaults()
        {
            Config.GetConfig(NewIni("Defaults"));

            Assert.Equal(("CALRATRO", "AET", "127.0.0.1", 0, 121), (Config.MyAET, Config.RemoteAET, Config.RemoteHost, Config.RemotePort, Config.StoreSCPPort));
            Assert.Equal(("WORKLIST", 3320, "yyyyMMdd", true), (Config.RemoteAET_WL, Config.RemotePort_WL, Config.DateFormat, Config.IsUseStudyDate));
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "DCM"), Config.DCMFolder);
            Assert.Empty(Config.MimicAETS);
        }

        [Fact]
        public void SetConfigSavesWhatGetConfigReadsBack()
        {
            Config.GetConfig(NewIni("Saved"));
            Config.RemotePort = 104;
            Config.RemoteHost_WL = "localhost";
            Config.IsUseStudyDate = false;
            Config.MimicAETS = new BindingList<AETNode>() { new AETNode() { AET = "CT1", AliasAET = "CT" }, new AETNode() { AET = "MR1", AliasAET = "MR" } };
            Config.SetConfig();
            // The in-memory values are changed after saving, so the asserts can pass only if the
            // values are read back from the file.
            Config.RemotePort = 0;
            Config.MimicAETS.Clear();

            Config.GetConfig("Saved");

            Assert.Equal((104, "localhost", false), (Config.RemotePort, Config.RemoteHost_WL, Config.IsUseStudyDate));
            Assert.Equal(new[] { "CT1&CT", "MR1&MR" }, Config.MimicAETS.Select(x => x.AET + "&" + x.AliasAET));
        }

        [Fact]
        public void AnAETSEntryWithoutExactlyOneAmpersandIsDropped()
        {
            // AETS holds entries separated by '|', each an AET and an alias joined by '&'.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Aets.ini"), "[Global]\nAETS = CT1&CT|MR1|US1&US&X|&\n");

            Config.GetConfig("Aets");

            // MR1 has no ampersand and US1&US&X has two, so both are dropped; "&" is kept with an
            // empty AET and alias.
            Assert.Equal(new[] { "CT1&CT", "&" }, Config.MimicAETS.Select(x => x.AET + "&" + x.AliasAET));
        }

        [Fact]
        public void LoggerWritesALineIntoItsLevelsFileInTheLogsFolder()
        {
            var line = Guid.NewGuid().ToString();

            Logger.Error(line);

            // The unique text must end the last line of Logs/Error.log under the working
            // directory, after a space.
            Assert.EndsWith(" " + line, File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), "Logs", "Error.log")).Last());
        }
    }
}
