/*
 * Checks how SettingsWorker keeps its settings file under the temporary app data folder. The
 * service token round-trips but is stored encrypted. Missing fields, and a corrupt or empty file,
 * fall back to defaults. AdSyncPoint is kept as bytes and removed when set to null. Each test
 * makes a new SettingsWorker to read back what an earlier one wrote.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Prinetor.Windows.Analyzer.Workers;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Tests.Support;
using Xunit;

namespace Prinetor.Windows.Tests
{
    public class SettingsWorkerTests
    {
        /// <summary>
        /// Runs once per test, because xUnit makes a new instance per test, so every test gets its
        /// own folder.
        /// </summary>
        private readonly string _folder = Folders.UseTempAppData();

        /// <summary>
        /// The settings file, wherever the worker puts it in the folder.
        /// </summary>
        private string SettingsFile()
        {
            // Single fails if the worker wrote no settings file or more than one.
            return Directory.GetFiles(_folder, "*settings.json", SearchOption.AllDirectories).Single();
        }

        [Fact]
        public void Settings_saved_with_a_token_come_back_with_it_and_the_file_holds_it_encrypted()
        {
            var worker = new SettingsWorker();
            worker.Settings.UserEmailAddress = "ann@corp.example.com";
            worker.Settings.ServiceToken = new ServiceToken { AccessToken = "access-token-text", RefreshToken = "refresh-token-text" };
            worker.SaveSettings();

            // A second worker reads the file back, so the values below come from disk and not from
            // memory.
            var loaded = new SettingsWorker().Settings;
            Assert.Equal("ann@corp.example.com", loaded.UserEmailAddress);
            Assert.Equal("access-token-text", loaded.ServiceToken.AccessToken);
            Assert.Equal("refresh-token-text", loaded.ServiceToken.RefreshToken);

            var file = File.ReadAllText(SettingsFile());
            // Neither token appears in plain text.
            Assert.DoesNotContain("token-text", file);
            Assert.NotEmpty((string)JObject.Parse(file)["ServiceToken"]["encrypted_access_token"]);
        }

        [Fact]
        public void Fields_missing_from_the_file_get_their_defaults()
        {
            // Loading once writes the file, so SettingsFile finds it before it is overwritten.
            new SettingsWorker().LoadSettings();
            File.WriteAllText(SettingsFile(), "{ \"UserEmailAddress\": \"ann@corp.example.com\" }");

            var loaded = new SettingsWorker().Settings;
            Assert.Equal("ann@corp.example.com", loaded.UserEmailAddress);
            // A token absent from the file stays null instead of getting a default.
            Assert.Null(loaded.ServiceToken);
            Assert.Contains("(mail=*)", loaded.LdapQuery);
            Assert.Equal("", loaded.AdServer);
            Assert.Equal("", loaded.BaseDn);
            // The default public key is an RSA key in XML form.
            Assert.Contains("<RSAKeyValue>", loaded.PublicKey);
        }

        [Fact]
        public void A_corrupt_file_is_replaced_by_defaults()
        {
            new SettingsWorker().LoadSettings();
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(SettingsFile(), "{ \"UserEmailAddress\": ");

            Assert.Equal("", new SettingsWorker().Settings.UserEmailAddress);
            // The corrupt file is rewritten with the defaults, so it parses again.
            Assert.Equal("", (string)JObject.Parse(File.ReadAllText(SettingsFile()))["UserEmailAddress"]);

            // An empty file, as an interrupted write leaves it, gives defaults too.
            File.WriteAllText(SettingsFile(), "");
            Assert.Contains("(mail=*)", new SettingsWorker().Settings.LdapQuery);
        }

        [Fact]
        public void The_sync_point_is_kept_as_bytes_and_removed_by_null()
        {
            var worker = new SettingsWorker();
            worker.LoadSettings();
            Assert.Null(worker.AdSyncPoint);

            worker.AdSyncPoint = new byte[] { 0, 1, 254, 255 };
            // Setting the property persists at once, with no SaveSettings call; bytes 0 and 255
            // survive the round trip.
            Assert.Equal(new byte[] { 0, 1, 254, 255 }, new SettingsWorker().AdSyncPoint);

            worker.AdSyncPoint = null;
            Assert.Null(new SettingsWorker().AdSyncPoint);
            // Only one file is left in the folder once the sync point is removed.
            Assert.Single(Directory.GetFiles(_folder, "*", SearchOption.AllDirectories));
        }
    }
}
