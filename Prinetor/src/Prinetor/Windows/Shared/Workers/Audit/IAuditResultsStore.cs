/*
 * Declares a store that gathers audit results in a string-keyed concurrent dictionary, with
 * settable counts of records audited and total records.
 */
using Prinetor.Windows.Shared.Models;
using System.Collections.Concurrent;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    public interface IAuditResultsStore
    {
        void AddResult(AuditResult result);
        void Flush();
        ConcurrentDictionary<string, AuditResult> Results { get; }
        long RecordsAudited { get; set; }
        long TotalRecords { get; set; }
    }
}
