/*
 * Keeps the app's settings as indented JSON in a Valridor folder under local AppData. The same
 * folder holds a raw binary AD sync point and any file passed to SaveFile. Settings are loaded
 * lazily the first time the Settings property is read. A missing or unreadable file is replaced
 * with defaults, which are written back to disk. The Settings class fills in defaults on read, so
 * null fields in the JSON still produce usable values.
 */
using Prinetor.Windows.Shared;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Prinetor.Windows.Analyzer.Workers
{
    /// <summary>
    /// Each getter replaces a null field with its default on first read, so a JSON file that leaves
    /// a property out, or sets it to null, still yields the default.
    /// </summary>
    public class Settings : ISettings
    {
        public ServiceToken ServiceToken { get; set; }
        private string _email = string.Empty;


        public string UserEmailAddress
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }

        private string _ldapQuery;
        public string LdapQuery
        {
            get
            {
                if (_ldapQuery == null)
                {
                    // Default filter used when none was loaded or set. Assigning null brings it
                    // back on the next read.
                    _ldapQuery = "(&(objectClass=user)(objectCategory=person)(!(UserAccountControl:1.2.840.113556.1.4.803:=2))(mail=*))";
                }
                return _ldapQuery;
            }
            set
            {
                _ldapQuery = value;
            }
        }

        private string _publicKey;
        /// <summary>
        /// Not written to the settings file or read from it. The value comes from the embedded
        /// resource unless code sets it.
        /// </summary>
        [JsonIgnore]
        public string PublicKey
        {
            get
            {
                if (_publicKey == null)
                {
                    _publicKey = Helpers.Resources.PublicKey;
                }
                return _publicKey;
            }
            set
            {
                _publicKey = value;
            }
        }

        private string _adServer;
        public string AdServer
        {
            get
            {
                if (_adServer == null)
                {
                    _adServer = string.Empty;
                }
                return _adServer;
            }
            set
            {
                _adServer = value;
            }
        }

        private string _baseDn;
        public string BaseDn
        {
            get
            {
                if (_baseDn == null)
                {
                    _baseDn = string.Empty;
                }
                return _baseDn;
            }
            set
            {
                _baseDn = value;
            }
        }

        /// <summary>
        /// The getter always returns true and the setter discards its value, so any value in the
        /// JSON has no effect.
        /// </summary>
        public bool SaveAuditResultFiles { get { return true; } set { } }
    }

    public class SettingsWorker : ISettingsWorker
    {
        #region Properties

        string _settingsDirectory;
        string _settingsFile;
        private bool _loadedSettings;
        /// <summary>
        /// Both file names start with a backslash because they are joined to the directory by
        /// string concatenation, e.g. "...\Valridor" + "\settings.json".
        /// </summary>
        private const string SettingsFileName = "\\settings.json";
        private const string AdSyncPointFileName = "\\cookie.bin";

        /// <summary>
        /// Reading this property triggers the lazy load, so callers never see the unloaded default
        /// instance unless loading fails.
        /// </summary>
        public ISettings Settings
        {
            get
            {
                EnsureLoaded();
                return _settings;
            }
        }

        /// <summary>
        /// A default instance that LoadSettings replaces with the deserialized one or with fresh
        /// defaults.
        /// </summary>
        private Settings _settings = new Settings();

        #endregion

        /// <summary>
        /// Settings and sync state live under the user's local AppData, in the Valridor folder.
        /// </summary>
        public SettingsWorker()
        {
            // The constructor only works out paths and logs them. The directory itself is created
            // later, in LoadSettings.
            _settingsDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Valridor");

            _settingsFile = _settingsDirectory + SettingsFileName;

            Log.Logger.Debug(string.Format("Working directory: {0}, settings: {1}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _settingsFile));
        }

        public void LoadSettings()
        {
            try
            {
                // The directory is created before any read, so the SaveSettings call below has a
                // folder to write into.
                if (!Directory.Exists(_settingsDirectory))
                {
                    Directory.CreateDirectory(_settingsDirectory);
                }

                if (File.Exists(_settingsFile))
                {
                    var json = File.ReadAllText(_settingsFile);
                    // An empty file or one containing just "null" gives fresh defaults.
                    _settings = JsonConvert.DeserializeObject<Settings>(json) ?? new Settings();

                    _loadedSettings = true;

                    // A successful parse returns early and skips the save, so the file on disk is
                    // left untouched.
                    return;
                }
            }
            catch (Exception e)
            {
                // A read or parse failure falls through to the defaults, which then overwrite the
                // existing file.
                Log.Logger.Debug("Failed to load settings:" + e.Message);
            }

            _settings = new Settings();
            // SaveSettings swallows its own errors, so the loaded flag is still set when the write
            // fails, and no reload is attempted.
            SaveSettings();

            _loadedSettings = true;
        }

        /// <summary>
        /// Each access goes straight to disk with no caching. A missing file reads as null, and
        /// assigning null deletes the file. Writing relies on the directory existing, which
        /// LoadSettings creates.
        /// </summary>
        public byte[] AdSyncPoint
        {
            get
            {
                if (!File.Exists(AdSyncPointFilePath))
                {
                    return null;
                }

                return File.ReadAllBytes(AdSyncPointFilePath);
            }
            set
            {
                if (value == null)
                {
                    if (File.Exists(AdSyncPointFilePath))
                    {
                        File.Delete(AdSyncPointFilePath);
                    }
                    return;
                }

                File.WriteAllBytes(AdSyncPointFilePath, value);
            }
        }

        public string AppFileStore { get { return _settingsDirectory; } }

        private string AdSyncPointFilePath
        {
            get
            {
                return _settingsDirectory + AdSyncPointFileName;
            }
        }

        /// <summary>
        /// Write failures are only logged, not thrown, so callers cannot tell whether the settings
        /// were saved.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                var settingsJsonStr = JsonConvert.SerializeObject(_settings, Formatting.Indented);
                File.WriteAllText(_settingsFile, settingsJsonStr);
            }
            catch (Exception e)
            {
                Log.Logger.Debug("Failed to save settings:" + e.Message);
            }
        }

        /// <summary>
        /// Unlike SaveSettings, a failure here is logged as a warning and rethrown to the caller.
        /// </summary>
        public void SaveFile(string filename, string content)
        {
            try
            {
                File.WriteAllText(Path.Combine(_settingsDirectory, filename), content);
            }
            catch (Exception e)
            {
                Log.Logger.Warn(string.Format("Failed to save file {0} to {1}. Message: {2}", filename, _settingsDirectory, e.Message));
                throw;
            }
        }

        /// <summary>
        /// Once loaded, settings are not read from disk again unless LoadSettings is called
        /// directly.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_loadedSettings)
            {
                return;
            }

            LoadSettings();
        }

    }
}
