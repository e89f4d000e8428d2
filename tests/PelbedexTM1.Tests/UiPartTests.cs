/*
 * Checks pieces of the UI layer: translations that fall back to English, ServerSettings
 * round-trips that keep keys it does not model, and value equality on Connection and AdminHost.
 */
using System;
using System.IO;
using System.Linq;
using Pelbedex.TM1.API;
using Pelbedex.TM1.UI;
using Pelbedex.TM1.UI.Translations;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class UiPartTests
    {
        [Fact]
        public void TranslationsFallBackToEnglish()
        {
            Assert.Equal("Server Explorer", TranslationService.LoadTranslations("en-GB").ServerExplorer);
            // An unknown culture such as xx-YY still yields the English strings.
            Assert.Equal("Refresh Servers", TranslationService.LoadTranslations("xx-YY").RefreshServers);
        }

        [Fact]
        public void ServerSettingsSaveKeepsUnknownKeys()
        {
            // The temp file has a unique name and is removed in the finally block, even when an
            // assertion fails.
            var path = Path.Combine(Path.GetTempPath(), "pelbedex-" + Guid.NewGuid().ToString("N") + ".yml");
            try
            {
                // Only Connections is changed before Save, yet Port must survive in the rewritten
                // file.
                File.WriteAllText(path, "Port: 7070\nSessionTimeout: 30\nAdminHosts:\n- http://a:5895\n");

                var settings = ServerSettings.Open(path);
                Assert.Equal(30, settings.SessionTimeout);
                settings.Connections = new[] { new Connection { Name = "Sales", URL = "http://s:8001" } };
                settings.Save(path);

                var reread = ServerSettings.Open(path);
                Assert.Contains("Port: 7070", File.ReadAllText(path));
                Assert.Equal(new[] { "http://a:5895" }, reread.AdminHosts);
                Assert.Equal("Sales", reread.Connections.Single().Name);
                // Opening a missing file gives a null AdminHosts instead of throwing.
                Assert.Null(ServerSettings.Open(path + ".missing").AdminHosts);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ConnectionsAndAdminHostsCompareByValue()
        {
            var before = new[] { new Connection { Name = "Sales", URL = "http://s:8001" } };
            var renamed = new[] { new Connection { Name = "Plan", URL = "http://s:8001" } };

            // Except uses Equals and GetHashCode, so an empty result shows that separate instances
            // with the same Name and URL count as equal.
            Assert.Empty(before.Except(new[] { new Connection { Name = "Sales", URL = "http://s:8001" } }));
            // Changing only Name is enough to make two connections unequal.
            Assert.NotEmpty(before.Except(renamed));
            Assert.Empty(new[] { new AdminHost { URL = "http://a" } }.Except(new[] { new AdminHost { URL = "http://a" } }));
        }
    }
}
