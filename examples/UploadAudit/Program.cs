/*
 * Runs one end-to-end upload against the service. It stores what GetPublicSigningKey returns as
 * the in-memory PublicKey, signs in with an email and prints the organization's audiences. It then
 * loads saved audit results from the program directory and hands them, with the audiences, to a
 * single create-upload-finalize call. It returns 0 on success and 1 when the results file cannot
 * be loaded; other failures surface as exceptions.
 */
using System;
using System.Linq;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;

namespace Prinetor.Examples.UploadAudit
{
    /// <summary>
    /// Signs in at the service with an email, reads the organization's audiences, and uploads the
    /// audit results saved in results.json (FileSystemAuditStore's format).
    /// Usage: dotnet run --project examples/UploadAudit -- [email], with PRINETOR_API_URL and
    /// PRINETOR_PUBLIC_KEY_URL pointing at the service.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settingsWorker = new MemorySettingsWorker();
            var worker = new PrinetorWorker(settingsWorker);
            // Stored in the settings object the worker was constructed with, before any sign-in
            // call is made.
            settingsWorker.Settings.PublicKey = worker.GetPublicSigningKey();

            // Falls back to a fixed example address when no argument is given.
            var token = worker.Authenticate(args.Length > 0 ? args[0] : "ann@corp.example.com");
            Console.WriteLine($"Signed in: {token.AccessJwt.Payload.User}, organization {token.AccessJwt.Payload.Organization}");

            AudienceCollection audiences = worker.GetOrganizationAudiences();
            foreach (var audience in audiences.Audiences)
            {
                Console.WriteLine($"Audience: {audience.AudienceId}{(audience.Master ? " (master)" : "")}");
            }

            var store = new FileSystemAuditStore(AppContext.BaseDirectory, "results.json");
            if (!store.LoadResults())
            {
                Console.Error.WriteLine("results.json could not be loaded");
                return 1;
            }
            var results = store.Results.Values.ToList();
            // The error total adds up the Errors count of every loaded result.
            Console.WriteLine($"Loaded {results.Count} results, {results.Sum(r => r.Errors.Count)} errors");

            var audit = worker.CreateUploadFinalizeAudit(audiences, results, results.Count, results.Count, false);
            Console.WriteLine($"Audit {audit.id} finished: {audit.recordCount} records, {audit.auditRecordCount} audited, {audit.uploadedRecordCount} uploaded in {audit.uploadedPageCount} batches");
            return 0;
        }
    }

    /// <summary>
    /// Settings held in memory for the length of the run.
    /// </summary>
    public class MemorySettingsWorker : ISettingsWorker
    {
        public ISettings Settings { get; } = new MemorySettings();

        public byte[] AdSyncPoint { get; set; }

        public string AppFileStore => AppContext.BaseDirectory;

        /// <summary>
        /// Load, save and file writes do nothing, so nothing set during the run outlives it.
        /// </summary>
        public void LoadSettings() { }

        public void SaveSettings() { }

        public void SaveFile(string filename, string content) { }
    }

    public class MemorySettings : ISettings
    {
        /// <summary>
        /// Plain auto-properties that start null or false; of these, only PublicKey is set during
        /// the run.
        /// </summary>
        public ServiceToken ServiceToken { get; set; }
        public string UserEmailAddress { get; set; }
        public string LdapQuery { get; set; }
        public string AdServer { get; set; }
        public string BaseDn { get; set; }
        public string PublicKey { get; set; }
        public bool SaveAuditResultFiles { get; set; }
    }
}
