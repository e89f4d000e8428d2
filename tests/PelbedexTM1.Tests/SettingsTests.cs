/*
 * Tests how Settings loads, overrides, saves and applies its values, using a fresh temp folder for
 * each test. xUnit builds a new instance of the class for every test, so the constructor creates a
 * unique folder and Dispose deletes it. The tests cover defaults written on first open, an empty
 * file, an overrides file that locks values, legacy logging flags, and remote-only URL handling.
 */
using System;
using System.IO;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a GUID as 32 hex digits without hyphens, so folder names never
        /// collide between test instances.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "pelbedex-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The delete is recursive because Settings writes extra files into the folder, such as
            // the overrides sample.
            Directory.Delete(_folder, true);
        }

        private string SettingsPath => Path.Combine(_folder, "desktop.settings.yml");

        [Fact]
        public void OpenWithoutFileWritesDefaultsAndSample()
        {
            var settings = Settings.Open(SettingsPath);

            Assert.Equal("http://localhost:7070", settings.Url);
            // The first open finds no file, so HasSettings is false even though the defaults are
            // written out; the reread below reports true.
            Assert.False(settings.HasSettings);
            Assert.Contains("Url: http://localhost:7070", File.ReadAllText(SettingsPath));
            Assert.Contains("# ManualCalculation:", File.ReadAllText(Path.Combine(_folder, Settings.OverridesSampleFileName)));

            // Opening a second time reads the file the first open wrote, so the stored values
            // match the defaults, such as a PicklistMaxSize of 100.
            var reread = Settings.Open(SettingsPath);
            Assert.True(reread.HasSettings);
            Assert.Equal(100, reread.PicklistMaxSize);
        }

        [Fact]
        public void OpenOfEmptyFileKeepsDefaults()
        {
            // An empty file still leaves every default in place, for example a pool size of 4.
            File.WriteAllText(SettingsPath, "");

            var settings = Settings.Open(SettingsPath);

            Assert.Equal("http://localhost:7070", settings.Url);
            Assert.Equal(4, settings.ConnectionPoolSize);
        }

        [Fact]
        public void OverrideLocksValueInMemoryButFileKeepsUserValue()
        {
            File.WriteAllText(SettingsPath, "ManualCalculation: true\nPicklistMaxSize: 10\n");
            // The overrides file repeats ManualCalculation in lower case and gives "1,000", which
            // is not a plain integer. The test expects the first entry to win and the bad number
            // to neither lock nor change PicklistMaxSize.
            File.WriteAllText(Path.Combine(_folder, Settings.OverridesFileName), "ManualCalculation: false\nmanualcalculation: true\nPicklistMaxSize: 1,000\n");

            var settings = Settings.Open(SettingsPath);

            Assert.False(settings.ManualCalculation);
            Assert.True(settings.IsLocked("ManualCalculation"));
            Assert.False(settings.IsLocked("PicklistMaxSize"));
            Assert.Equal(10, settings.PicklistMaxSize);

            // Save writes the user's own value, true, not the locked in-memory false.
            settings.Save(SettingsPath);
            Assert.Contains("ManualCalculation: true", File.ReadAllText(SettingsPath));
        }

        [Fact]
        public void LegacyFlagsGiveLogLevelAndApplyLogLevelSetsRules()
        {
            File.WriteAllText(SettingsPath, "LogDebugMessages: true\n");
            var settings = Settings.Open(SettingsPath);
            // The legacy LogDebugMessages flag is turned into the level name "Debug".
            Assert.Equal("Debug", settings.LogLevel);

            settings.LogLevel = "Warn";
            // ApplyLogLevel sets the static UserMinimumLevel, so this state is shared with any
            // other code that reads it.
            settings.ApplyLogLevel();

            var logger = NLog.LogManager.GetLogger("test");
            Assert.Equal(NLog.LogLevel.Warn, Settings.UserMinimumLevel);
            // With the threshold at Warn, Info falls below it and Error passes.
            Assert.False(Settings.IsUserLogLevelEnabled(logger, NLog.LogLevel.Info));
            Assert.True(Settings.IsUserLogLevelEnabled(logger, NLog.LogLevel.Error));
        }

        [Fact]
        public void RemoteOnlyBlanksEmbeddedUrlAndChecksArcUrl()
        {
            var settings = new Settings { Url = "http://localhost:7070", LocalPortNo = 7070 };

            // The URL points at LocalPortNo, so ApplyRemoteOnly blanks it, returns true and leaves
            // IsRemoteUrl set.
            Assert.True(settings.ApplyRemoteOnly());
            Assert.True(settings.IsRemoteUrl);
            Assert.Equal("", settings.Url);

            settings.Url = "https://arc.example.com/";
            // An https remote URL is kept, and the call returns false. A URL with a scheme that is
            // neither http nor https is rejected.
            Assert.False(settings.ApplyRemoteOnly());
            Assert.False(Settings.IsValidArcUrl("ftp://arc.example.com"));
        }
    }
}
