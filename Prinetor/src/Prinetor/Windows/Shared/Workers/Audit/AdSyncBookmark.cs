namespace Prinetor.Windows.Shared.Workers.Audit
{
    /// <summary>
    /// Where an audit left the directory: the highest committed USN when it started. The next
    /// incremental audit looks only at entries changed since.
    /// </summary>
    public class AdSyncBookmark
    {
        public string HighestCommittedUsn { get; set; }
    }
}
