using Prinetor.Windows.Shared.Workers.Prinetor.Models;

namespace Prinetor.Windows.Shared.Workers.Settings
{
  public interface ISettings
  {
    ServiceToken ServiceToken { get; set; }
    string UserEmailAddress { get; set; }
    string LdapQuery { get; set; }
    string AdServer { get; set; }
    string BaseDn { get; set; }
    string PublicKey { get; set; }
    bool SaveAuditResultFiles { get; set; }
  }

  /// <summary>
  /// This interface defines the methods required of a settings worker. This worker is responsible
  /// for loading and saving settings, as well as maintaining some system level data like the current
  /// AD delta sync point and app file store directory.
  /// </summary>
  public interface ISettingsWorker
  {
    ISettings Settings { get; }

    void LoadSettings();
    void SaveSettings();

    /// <summary>
    /// The sync point is raw bytes rather than text, so it can be stored and handed back unchanged
    /// to resume the directory delta sync.
    /// </summary>
    byte[] AdSyncPoint { get; set; }
    string AppFileStore { get; }

    void SaveFile(string filename, string content);
  }
}
