/*
 * Keeps audit results in memory, one per user, and persists them as a JSON file named FileName
 * inside BaseDir. AddResult merges a repeat result for the same user into the stored one, Flush
 * serializes the whole dictionary to disk, and LoadResults replaces the dictionary with the file's
 * contents. The dictionary is shared state that LoadResults or the Results setter can swap out
 * wholesale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Prinetor.Windows.Shared.Models;
using Newtonsoft.Json;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    public class FileSystemAuditStore : IAuditResultsStore
    {
        public string BaseDir { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// LoadResults and the Results setter replace this dictionary rather than clearing it, so
        /// references taken earlier keep the old entries.
        /// </summary>
        private ConcurrentDictionary<string, AuditResult> _results;
        private readonly object _addLock = new object();
        public ConcurrentDictionary<string, AuditResult> Results
        {
            get { return _results; }
            set { _results = value; }
        }

        public long RecordsAudited { get; set; }

        public long TotalRecords { get; set; }

        public FileSystemAuditStore(string baseDir, string fileName)
        {
            BaseDir = baseDir;
            FileName = fileName;
            _results = new ConcurrentDictionary<string, AuditResult>();
        }

        public void AddResult(AuditResult auditresult)
        {
            // Entries are keyed by the user's formatted object GUID.
            string objectGuid = auditresult.User.ObjectGuidFormatted;
            // The audit adds results from several threads: the check, the store and the Merge run
            // under one lock so no result for the same user is lost.
            lock (_addLock)
            {
                if (_results.ContainsKey(objectGuid))
                {
                    _results[objectGuid].Merge(auditresult);
                }
                else
                {
                    _results[objectGuid] = auditresult;
                }
            }
        }

        private void SaveResults()
        {
            string filePath = "";
            try
            {
                filePath = Path.Combine(BaseDir, FileName);
                JsonSerializer jsonSerializer = new JsonSerializer();
                // Null-valued properties are left out of the written JSON rather than written as
                // null.
                jsonSerializer.NullValueHandling = NullValueHandling.Ignore;
                // This StreamWriter constructor overwrites any existing file at the path, so each
                // flush replaces the previous save instead of appending to it.
                using (StreamWriter streamWriter = new StreamWriter(filePath))
                using (JsonTextWriter textWriter = new JsonTextWriter(streamWriter))
                {
                    jsonSerializer.Serialize(textWriter, Results);
                }
            }
            catch (Exception e)
            {
                Log.Logger.Debug(string.Format("Failed to save audit results to file: {0}, Message: {1}", filePath, e.Message));
                // The exception is rethrown after logging so Flush callers see the failure, unlike
                // LoadResults, which reports failure through its return value.
                throw;
            }
        }

        public bool LoadResults()
        {
            string filePath = "";
            try
            {
                filePath = Path.Combine(BaseDir, FileName);
                // Any failure, such as a missing or unreadable file, returns false, and the
                // dictionary is only replaced after deserialization succeeds.
                var results = JsonConvert.DeserializeObject<Dictionary<string, AuditResult>>(File.ReadAllText(filePath));
                _results = new ConcurrentDictionary<string, AuditResult>(results);
                Log.Logger.Debug(string.Format("Loaded audit from file: {0}", filePath));
                return true;
            }
            catch (Exception e)
            {
                Log.Logger.Debug(string.Format("Failed to load audit from file: {0}, Message: {1}", filePath, e.Message));
                return false;
            }
        }

        public void Flush()
        {
            SaveResults();
        }
    }
}
