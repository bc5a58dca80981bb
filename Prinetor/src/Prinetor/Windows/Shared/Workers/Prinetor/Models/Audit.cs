/*
 * Describes one audit run bound from JSON with lowercase property names, including its audience
 * collection and its record, audit and upload counters.
 */
using Prinetor.Windows.Shared.Models;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Prinetor.Models
{
  public class Audit
  {
    #region Properties

    public string id { get; set; }

    public string type { get; set; }

    public AudienceCollection audiences { get; set; }

    public string startTime { get; set; }

    public string status { get; set; }

    public long? recordCount { get; set; }

    public long? auditRecordCount { get; set; }

    private long? _uploadedRecordCount = 0;

    /// <summary>
    /// A stored null reads back as 0, so callers can add to the upload counters without a null
    /// check.
    /// </summary>
    public long? uploadedRecordCount
    {
      get { return (_uploadedRecordCount == null) ? 0 : _uploadedRecordCount; }
      set { _uploadedRecordCount = value; }
    }

    private long? _uploadedPageCount = 0;

    public long? uploadedPageCount
    {
      get { return (_uploadedPageCount == null) ? 0 : _uploadedPageCount; }
      set { _uploadedPageCount = value; }
    }

    #endregion
  }
}
