/*
 * Wraps a REST/JSON service: it gets and refreshes bearer tokens, creates audits, sends their
 * results in gzip-compressed batches, marks audits finished or failed, uploads user profiles and
 * reads organization and device settings. Nearly every call builds a RestRequest and passes it to
 * Execute. Execute adds client, request and session headers, applies the system proxy, and turns
 * the reply into a deserialized object or an exception. Token state lives in the settings worker:
 * the authenticate methods store a validated ServiceToken there, and EnsureValidAccessToken reads
 * it before each call that sends the stored token, refreshing the access token when needed. An
 * audit must be created before results are uploaded or the audit is finalized, because later calls
 * address it by the id the service returned; CreateUploadFinalizeAudit runs that sequence and
 * marks the audit failed if the upload throws.
 */
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using Valridor.Windows.Shared.Helpers;
using Valridor.Windows.Shared.Models;
using Valridor.Windows.Shared.Workers.Prinetor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Schema;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace Prinetor.Windows.Shared.Workers.Prinetor
{
    using Audit = global::Prinetor.Windows.Shared.Workers.Prinetor.Models.Audit;
    /// <summary>
    /// Token and public-key state is read from _settingsWorker.Settings on every call rather than
    /// cached here; the only value kept per instance is the session id.
    /// </summary>
    public class PrinetorWorker
    {
        /// <summary>
        /// Read once when the type is initialized, so setting the environment variable later in the
        /// process has no effect. Every RestRequest resource in Execute is relative to this
        /// address, and it is also the destination checked against the system proxy.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("PRINETOR_API_URL") ?? "https://api.service.example";
        /// <summary>
        /// Uses the same one-time environment override as BaseUrl. GetPublicSigningKey downloads it
        /// without going through Execute, so that request carries none of the client headers.
        /// </summary>
        public static readonly string PublicKeyUrl = Environment.GetEnvironmentVariable("PRINETOR_PUBLIC_KEY_URL") ?? "https://files.service.example/files/certs/public-prod.xml";
        /// <summary>
        /// Sent as the audit "type" field by CreateAuditInternal; the incremental flag selects
        /// ExternalIncrementalAuditType instead.
        /// </summary>
        public const string ExternalAuditType = "external";
        public const string ExternalIncrementalAuditType = "externalIncremental";

        /// <summary>
        /// Chunk size passed to Split for audit results. Each chunk becomes one compressed POST to
        /// the audit's records endpoint and counts as one uploaded page.
        /// </summary>
        private const int AuditBatchSize = 1000;
        /// <summary>
        /// Chunk size for UploadProfiles. Each chunk becomes one compressed PUT tagged with the
        /// caller's batch id.
        /// </summary>
        private const int ProfileBatchSize = 200;

        private readonly ISettingsWorker _settingsWorker;
        /// <summary>
        /// Generated once per worker instance and sent as x-hyper-session-id on every Execute call.
        /// All requests from one instance share this id, while each call gets its own request id.
        /// </summary>
        private readonly Guid _sessionGuid = Guid.NewGuid();

        public PrinetorWorker(ISettingsWorker settingsWorker)
        {
            _settingsWorker = settingsWorker;
        }

        /// <summary>
        /// Exchanges an email address for a ServiceToken at auth/token, with no bearer header. The
        /// token is checked against the public key in settings before it is stored; if that check
        /// fails, an exception is thrown and the previously saved token is left untouched. Every
        /// failure is logged at error level and rethrown unchanged.
        /// </summary>
        public ServiceToken Authenticate(string emailAddress)
        {
            try
            {
                Log.Logger.Debug(string.Format("Authenticating with service. {0}", emailAddress));

                var request = new RestRequest
                {
                    Resource = "auth/token",
                    Method = Method.POST,
                    RequestFormat = DataFormat.Json,
                    Timeout = 10000
                };
                // AddBody relies on the Json RequestFormat set above to serialize the anonymous
                // object as an email field. AuthenticateDevice and RenewAccessToken post to the
                // same resource, each with a different single field.
                request.AddBody(new
                {
                    email = emailAddress
                });

                var response = Execute<ServiceToken>(request);

                if (!response.IsValid(_settingsWorker.Settings.PublicKey))
                {
                    throw new PrinetorWorkerException("Authentication token failed validation");
                }

                // Saving happens only after validation, so settings never hold a token that failed
                // the check.
                _settingsWorker.Settings.ServiceToken = response;
                _settingsWorker.SaveSettings();

                return response;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(string.Format("Failed to authenticating with service - {0}. Error: {1}",
                    emailAddress,
                    ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Same flow as Authenticate, but posts the device code's Code instead of an email. A token
        /// that passes validation replaces the stored ServiceToken entirely, including its refresh
        /// token.
        /// </summary>
        public ServiceToken AuthenticateDevice(DeviceCode deviceCode)
        {
            try
            {
                Log.Logger.Debug(string.Format("Authenticating device with service. {0}", deviceCode.Code));

                var request = new RestRequest
                {
                    Resource = "auth/token",
                    Method = Method.POST,
                    RequestFormat = DataFormat.Json,
                    Timeout = 10000
                };
                request.AddBody(new
                {
                    code = deviceCode.Code
                });

                var response = Execute<ServiceToken>(request);

                if (!response.IsValid(_settingsWorker.Settings.PublicKey))
                {
                    throw new PrinetorWorkerException("Device authentication token failed validation");
                }

                _settingsWorker.Settings.ServiceToken = response;
                _settingsWorker.SaveSettings();

                return response;
            }
            catch (Exception ex)
            {
                Log.Logger.Error(string.Format("Failed to authenticating device with service - {0}. Error: {1}",
                    deviceCode,
                    ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Runs the audit lifecycle in order: create the audit, upload all results, copy the
        /// caller's totals onto the audit, then finalize. If creation fails, no audit exists, so
        /// the exception propagates without a FailAudit call. If the upload or the count assignment
        /// throws, the audit is marked failed and the original exception is rethrown. Example: with
        /// totalUsers 300 and totalRecordsAudited 2500, the audit finishes with recordCount 300 and
        /// auditRecordCount 2500, while the uploaded counts come from UploadAuditResults.
        /// </summary>
        public Audit CreateUploadFinalizeAudit(AudienceCollection audiences, IList<AuditResult> results, long totalRecordsAudited, long totalUsers, bool incremental, bool sanitize = false)
        {
            Audit audit = CreateAudit(audiences, incremental);

            try
            {
                UploadAuditResults(audit, results, sanitize);

                // These two values must be set before FinalizeAudit, which sends them in the
                // FINISHED patch. UploadAuditResults has already set the uploaded page and record
                // counts.
                audit.recordCount = totalUsers;
                audit.auditRecordCount = totalRecordsAudited;
            }
            catch (Exception)
            {
                // FailAudit swallows PrinetorWorkerApiException itself, so the rethrow below still
                // reports the upload error rather than the failure to mark the audit failed. Any
                // other exception type thrown from FailAudit propagates instead of the original.
                FailAudit(audit);
                throw;
            }

            // A failure here is not followed by FailAudit; it surfaces as an
            // PrinetorWorkerException.
            FinalizeAudit(audit);

            return audit;
        }

        /// <summary>
        /// Only PrinetorWorkerApiException is wrapped in a PrinetorWorkerException. Other
        /// exceptions reach the caller unwrapped, such as the ArgumentException raised when no
        /// token is stored. On success, the returned audit carries the id the service assigned,
        /// which every later upload and patch uses in its resource path.
        /// </summary>
        public Audit CreateAudit(AudienceCollection audiences, bool incremental)
        {
            Audit audit = null;

            try
            {
                audit = CreateAuditInternal(audiences, incremental);
            }
            catch (PrinetorWorkerApiException ex)
            {
                throw new PrinetorWorkerException("Error creating analysis in service", ex);
            }

            Log.Logger.Info($"Created analysis: {audit.id}");
            return audit;
        }

        /// <summary>
        /// Uses the same wrapping rule as CreateAudit. The success log reads the page and record
        /// counts that UploadAuditResultsInternal sets before it sends any batch.
        /// </summary>
        public void UploadAuditResults(Audit audit, IList<AuditResult> results, bool sanitize = false)
        {
            try
            {
                UploadAuditResultsInternal(audit, results, sanitize);
            }
            catch (PrinetorWorkerApiException ex)
            {
                throw new PrinetorWorkerException("Error sending analysis data to service", ex);
            }
            Log.Logger.Info($"Sent results: {audit.id}, Records uploaded {audit.uploadedRecordCount} in {audit.uploadedPageCount} batches.");

        }

        /// <summary>
        /// Returns the audit deserialized from the service's reply, which is a separate object from
        /// the argument. The two log lines print the local counts and the service's counts side by
        /// side, so any difference between them is visible.
        /// </summary>
        public Audit FinalizeAudit(Audit audit)
        {
            Audit finalizedAudit = null;
            try
            {
                finalizedAudit = FinalizeAuditInternal(audit);
            }
            catch (PrinetorWorkerApiException ex)
            {
                throw new PrinetorWorkerException("Error creating analysis in service", ex);
            }
            Log.Logger.Info($"Finalized analysis: {audit.id}, Total records: {audit.recordCount}, Total audited: {audit.auditRecordCount}, Records uploaded: {audit.uploadedRecordCount} in {audit.uploadedPageCount}");
            Log.Logger.Info($"Finalized analysis from service: {audit.id}, Total records: {finalizedAudit.recordCount}, Total audited: {finalizedAudit.auditRecordCount}, Records uploaded: {finalizedAudit.uploadedRecordCount} in {finalizedAudit.uploadedPageCount}");
            return finalizedAudit;
        }

        /// <summary>
        /// Best effort: an API failure while marking the audit failed is logged and swallowed, and
        /// the method then returns null. The "Failed analysis" line is logged in either case.
        /// </summary>
        public Audit FailAudit(Audit audit)
        {
            Audit finalizedAudit = null;
            try
            {
                finalizedAudit = FailAuditInternal(audit);
            }
            catch(PrinetorWorkerApiException)
            {
                Log.Logger.Debug($"Failed to fail audit, giving up: {audit.id}");
            }
            Log.Logger.Info($"Failed analysis: {audit.id}");
            return finalizedAudit;
        }

        /// <summary>
        /// Needs a stored token, refreshed first if required, and posts the audience list and
        /// identifier properties. The body is serialized with Json.NET and added as the raw request
        /// body rather than through AddBody.
        /// </summary>
        private Audit CreateAuditInternal(AudienceCollection audiences, bool incremental)
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = "audits",
                    Method = Method.POST,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var identifiers = audiences.Identifiers;
                var json = JsonConvert
                    .SerializeObject(new
                    {
                        type = incremental ? ExternalIncrementalAuditType : ExternalAuditType,
                        audiences = audiences.Audiences,
                        identifierProperties = identifiers
                    });

                request.AddParameter("application/json", json, ParameterType.RequestBody);
                var audit = Execute<Audit>(request);
                // Replaces whatever the response held for audiences with the caller's collection,
                // so the returned audit references the same object that was passed in.
                audit.audiences = audiences;
                return audit;
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem creating audit in service:" + ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Sends the caller's Jwt rather than the stored ServiceToken and does not call
        /// EnsureValidAccessToken, so the token goes out exactly as given, with no refresh.
        /// RegisterDevice and ReplaceDevice behave the same way.
        /// </summary>
        public Connections GetRegisteredDevices(Jwt authToken)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = "orgs/current/connections",
                    Method = Method.GET,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + authToken.RawToken);

                return Execute<Connections>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem getting current connections:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Fetches a DeviceCode with the caller's token; DeviceCode is the type AuthenticateDevice
        /// takes to obtain a ServiceToken.
        /// </summary>
        public DeviceCode RegisterDevice(Jwt authToken)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = "/auth/code",
                    Method = Method.GET,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + authToken.RawToken);
                return Execute<DeviceCode>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem getting new device code:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same as RegisterDevice, but adds replaceDeviceId to the query string; deviceId is
        /// concatenated into the resource text exactly as given.
        /// </summary>
        public DeviceCode ReplaceDevice(string deviceId, Jwt authToken)
        {
            try
            {
                var request = new RestRequest
                {
                    Resource = "/auth/code?replaceDeviceId=" + deviceId,
                    Method = Method.GET,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + authToken.RawToken);
                return Execute<DeviceCode>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem getting new device code:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Patches the current device record with a single adserver field. The reply is
        /// deserialized into a plain object and discarded, so only the status check inside Execute
        /// decides success.
        /// </summary>
        public void UpdateDeviceRegistration(string adServer)
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = "devices/current",
                    Method = Method.PATCH,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var json = JsonConvert.SerializeObject(new { adserver = adServer });

                request.AddParameter("application/json", json, ParameterType.RequestBody);
                Execute<object>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem updating device registration in service:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Posts an empty JSON object. As with UpdateDeviceRegistration, success only means Execute
        /// saw a 2xx status and did not throw.
        /// </summary>
        public void SendHeartBeat()
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = "devices/heartbeat",
                    Method = Method.POST,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                request.AddParameter("application/json", "{}", ParameterType.RequestBody);
                Execute<object>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem sending heartbeat ping to service:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Turns each result into an AuditRecord tied to the audit and calls SanitizeIdentifiers on
        /// it when sanitize is true. Each batch is then serialized, gzipped and posted. The audit's
        /// page and record counts are set from the planned batching before the first request, so
        /// after a partial failure they still show the planned totals, not what was actually sent.
        /// The first failing batch ends the loop, and its exception is rethrown.
        /// </summary>
        private void UploadAuditResultsInternal(Audit audit, IList<AuditResult> results, bool sanitize = false)
        {
            long startTimestamp = Stopwatch.GetTimestamp();
            var batches = results.Split(AuditBatchSize);
            audit.uploadedPageCount = batches.Count;
            audit.uploadedRecordCount = results.Count;

            Log.Logger.Debug($"Batching {results.Count} results in audit: {batches.Count} batches");
            int i = 0;
            foreach (var batch in batches)
            {
                // The capacity only pre-sizes the list; the last batch may hold fewer records.
                List<AuditRecord> records = new List<AuditRecord>(AuditBatchSize);
                foreach (var result in batch)
                {
                    var record = new AuditRecord(result, audit);
                    if(sanitize)
                    {
                        record.SanitizeIdentifiers();
                    }
                    records.Add(record);
                }

                // Properties whose value is null are left out of the JSON rather than written as
                // null.
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                };

                string json = JsonConvert.SerializeObject(records, Formatting.None, settings);

                try
                {
                    // The token is checked once per batch, so if it needs refreshing partway
                    // through a long upload, it is renewed before the next request.
                    EnsureValidAccessToken();

                    var request = new RestRequest
                    {
                        Resource = $"audits/{audit.id}/records",
                        Method = Method.POST,
                        Timeout = 60000,
                        RequestFormat = DataFormat.Json
                    };

                    request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                    // The writer and the GZipStream must be disposed before ToArray so the gzip
                    // trailer gets written; reading the buffer inside the using blocks would give
                    // a truncated stream. MemoryStream.ToArray still works after the stream is
                    // closed.
                    MemoryStream compressedStream = new MemoryStream();
                    using (GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                    {
                        using (StreamWriter writer = new StreamWriter(zipStream))
                        {
                            writer.Write(json);
                        }
                    }
                    byte[] compressedJson = compressedStream.ToArray();

                    request.AddParameter("application/json", compressedJson, ParameterType.RequestBody);
                    // The content type stays application/json, while this header marks the body
                    // bytes as gzip-compressed.
                    request.AddHeader("Content-Encoding", "gzip");

                    Log.Logger.Debug($"Sending batch: {i}");

                    Execute<dynamic>(request);

                    // Elapsed time is measured from the start of the whole upload, not from the
                    // start of this batch, so each log line shows a running total. The timestamp
                    // difference divided by Stopwatch.Frequency gives seconds: a difference of 3 ×
                    // Frequency logs 3s.
                    var elapsed = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startTimestamp) / (double)Stopwatch.Frequency);
                    // i advances only after a successful send, and a failed batch leaves the loop,
                    // so the counter equals the number of batches sent.
                    Log.Logger.Debug($"Sent batch: {i++} in {elapsed.TotalSeconds}s");
                }
                catch (PrinetorWorkerApiException ex)
                {
                    Log.Logger.Debug($"Failed sending batch: {ex.Message}");
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Logger.Debug($"Problem creating audit in service: {ex.Message}");
                    throw;
                }                
            }

            var totalElapsed = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startTimestamp) / (double)Stopwatch.Frequency);

            Log.Logger.Debug($"Upload of audit records completed in {totalElapsed.TotalSeconds}s");
        }

        /// <summary>
        /// Marks the audit FINISHED and sends the four counts held on the audit object, then
        /// returns the service's view of the audit.
        /// </summary>
        private Audit FinalizeAuditInternal(Audit audit)
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = $"audits/{audit.id}",
                    Method = Method.PATCH,
                    Timeout = 60000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var json = JsonConvert.SerializeObject(new
                {
                    state = "FINISHED",
                    recordCount = audit.recordCount,
                    auditRecordCount = audit.auditRecordCount,
                    uploadedPageCount = audit.uploadedPageCount,
                    uploadedRecordCount = audit.uploadedRecordCount
                });

                request.AddParameter("application/json", json, ParameterType.RequestBody);

                Log.Logger.Info($"Finalizing analysis: {audit.id}, Total records: {audit.recordCount}, Total audited: {audit.auditRecordCount}, Records uploaded: {audit.uploadedRecordCount} in {audit.uploadedPageCount}");

                return Execute<Audit>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem marking audit complete in service:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Marks the audit FAILED with recordCount and auditRecordCount sent as zero; the uploaded
        /// page and record counts are left out of this body.
        /// </summary>
        private Audit FailAuditInternal(Audit audit)
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = $"audits/{audit.id}",
                    Method = Method.PATCH,
                    Timeout = 60000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var json = JsonConvert.SerializeObject(new
                {
                    state = "FAILED",
                    recordCount = 0,
                    auditRecordCount = 0                    
                });

                request.AddParameter("application/json", json, ParameterType.RequestBody);

                return Execute<Audit>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem marking audit 'failed' in service:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Uploads users in chunks of ProfileBatchSize, each wrapped with the shared batchGuid and
        /// converted through User.ToJson with the given manager properties. Unlike the audit
        /// upload, a batch that fails with PrinetorWorkerApiException is logged as a warning and
        /// skipped, so later batches are still sent. Any other exception aborts the whole upload.
        /// Nothing is returned, so callers cannot tell from the result whether any batch was
        /// skipped.
        /// </summary>
        public void UploadProfiles(List<User> userProfiles, Guid batchGuid, List<string> managerPropertiesToInclude)
        {
            var startTimestamp = Stopwatch.GetTimestamp();
            var batches = userProfiles.Split(ProfileBatchSize);
            Log.Logger.Debug($"Batched profile upload: {batches.Count}");
            int i = 0;
            foreach (var batch in batches)
            {
                var settings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                };

                ProfileUploadRequest upload = new ProfileUploadRequest();
                upload.BatchID = batchGuid;
                // Each user is converted separately and appended to the request's Users list,
                // which must already be non-null for Add to succeed.
                batch.ForEach((u) => { upload.Users.Add(u.ToJson(true, null, managerPropertiesToInclude)); });
                string json = JsonConvert.SerializeObject(upload, settings);

                try
                {
                    EnsureValidAccessToken();

                    var request = new RestRequest
                    {
                        Resource = "external-users/onpremises",
                        Method = Method.PUT,
                        Timeout = 60000,
                        RequestFormat = DataFormat.Json
                    };

                    request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                    MemoryStream compressedStream = new MemoryStream();
                    using (GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                    {
                        using (StreamWriter writer = new StreamWriter(zipStream))
                        {
                            writer.Write(json);
                        }
                    }
                    byte[] compressedJson = compressedStream.ToArray();

                    request.AddParameter("application/json", compressedJson, ParameterType.RequestBody);
                    request.AddHeader("Content-Encoding", "gzip");

                    Log.Logger.Debug($"Sending profile batch: {i}");
                    Execute<dynamic>(request);

                    var elapsed = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startTimestamp) / (double)Stopwatch.Frequency);
                    Log.Logger.Debug($"Sent profile batch: {i} in {elapsed.TotalSeconds}s");
                    // The explicit continue still runs the finally block, so the counter advances.
                    continue;
                }
                catch (PrinetorWorkerApiException ex)
                {
                    // The batch is skipped and the loop moves on; this warning is the only record
                    // of which batch index failed.
                    Log.Logger.Warn($"Failed sending profile batch {i}: {ex.Message}");
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Logger.Debug($"Error sending profile batch: {ex.Message}. Aborting.");
                    throw;
                }
                finally
                {
                    // Runs after a success, after a skipped API failure and before an aborting
                    // rethrow, so i is always the zero-based index of the next batch.
                    ++i;
                }
            }

            var totalElapsed = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startTimestamp) / (double)Stopwatch.Frequency);

            Log.Logger.Debug($"Upload of profile records completed in {totalElapsed.TotalSeconds}s");
        }

        /// <summary>
        /// Sends a request against BaseUrl. A transport-level failure, meaning ResponseStatus is
        /// not Completed (a timeout, for example), becomes PrinetorWorkerApiConnectionException. A
        /// 2xx status returns the content deserialized into T. Any other status becomes
        /// PrinetorServiceException, carrying the parsed error when the body reads as
        /// PrinetorError. A JsonSerializationException raised in that process is wrapped as
        /// PrinetorWorkerApiException.
        /// </summary>
        public T Execute<T>(RestRequest request)
            where T : new()
        {

            var requestId = Guid.NewGuid().ToString();
            // A new RestClient is created on every call, so BaseUrl and Proxy are set up again for
            // each request.
            var client = new RestClient();
            client.BaseUrl = new Uri(BaseUrl);

            // GetProxy returns the destination itself when the system proxy is bypassed for it, so
            // the proxy is attached only when it resolves to a different address. Assigning
            // DefaultCredentials changes the process-wide default proxy object, not a copy.
            var defaultProxy = WebRequest.DefaultWebProxy;
            if (defaultProxy != null)
            {
                var proxyUri = defaultProxy.GetProxy(new Uri(BaseUrl));
                if (proxyUri != null && proxyUri.AbsoluteUri != new Uri(BaseUrl).AbsoluteUri)
                {
                    defaultProxy.Credentials = CredentialCache.DefaultCredentials;
                    client.Proxy = defaultProxy;
                }
            }

            // Fallback header values, used when the version helper returns null or
            // GetEntryAssembly returns null.
            string versionStr = "9.9.9.0";
            string assemblyName = "NotSet";

            var version = VersionHelper.CurrentAssemblyVersion();
            if (version != null)
            {
                versionStr = version.ToString();
            }

            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                assemblyName = assembly.GetName()?.Name;
            }

            // These headers are added to the caller's RestRequest object itself, so executing the
            // same request object a second time adds them again.
            request.AddHeader("x-hyper-client-version", versionStr);
            request.AddHeader("x-hyper-client", assemblyName);
            request.AddHeader("x-hyper-request-id", requestId);
            request.AddHeader("x-hyper-session-id", _sessionGuid.ToString());

            var response = client.Execute(request);

            // A request id echoed by the service replaces the locally generated one, so log and
            // exception messages show the id the service recorded. If the header is absent, the
            // local GUID is kept.
            var apiRequestId = this.GetRequestID(response);
            requestId = String.IsNullOrEmpty(apiRequestId) ? requestId : apiRequestId;

            try
            {
                if (response.ResponseStatus != ResponseStatus.Completed)
                {
                    Log.Logger.Debug($"API {request.Method} call to {request?.Resource} failed. Code: {response.ResponseStatus}, RequestID: {requestId}, Message: {response?.ErrorMessage}");
                    throw new PrinetorWorkerApiConnectionException(
                        $"API {request.Method} call to {request?.Resource} failed. Code: {response.ResponseStatus}, RequestID: {requestId}, Message: {response?.ErrorMessage}",
                        response);
                }
                // Casting the status to int lets one range test cover every 2xx code. For example,
                // 200 and 204 take the success path, while 404 and 500 fall through to the error
                // path.
                var statusCode = (int)response.StatusCode;
                if (statusCode >= 200 && statusCode < 300)
                {
                    return JsonConvert.DeserializeObject<T>(response.Content);
                }

                PrinetorError errorResult = null;
                // Error bodies may not be JSON. A parse failure is ignored and errorResult stays
                // null, which leaves errorDescriptions empty in the message.
                try
                {
                    errorResult = JsonConvert.DeserializeObject<PrinetorError>(response.Content);
                }
                catch (Exception) { }

                string errorDescriptions = errorResult == null ? string.Empty : $"Description:{errorResult.description}, Message: {errorResult.message}";

                Log.Logger.Debug($"API call to {request.Method} {response.ResponseUri} failed. Code: {statusCode}, RequestID: {requestId}, {errorDescriptions}, Content: {response.Content}");
                throw new PrinetorServiceException(
                    $"API call to {request.Method} {response.ResponseUri} failed. Code: {statusCode}, {errorDescriptions}",
                    response, errorResult, requestId);
            }
            catch (JsonSerializationException ex)
            {
                // This catch covers the whole try block, including the DeserializeObject<T> call
                // on the success path. The PrinetorError parse has its own catch, so its failures
                // never reach here.
                Log.Logger.Debug($"Failed to deserialize the API response: {ex.Message}, RequestID: {requestId}");
                throw new PrinetorWorkerApiException($"Failed to deserialize the response to {response.ResponseUri}.", response, ex);
            }
        }

        /// <summary>
        /// Scans the response headers for an exact, case-sensitive name match and returns the first
        /// value. A response with no header collection, or without this header, yields an empty
        /// string.
        /// </summary>
        private string GetRequestID(IRestResponse response)
        {
            if (response.Headers == null)
            {
                return string.Empty;
            }
            foreach (var item in response.Headers)
            {
                if (item.Name == "x-hyper-request-id")
                {
                    return item.Value.ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Precondition for every call that sends the stored access token: a missing ServiceToken
        /// throws ArgumentException rather than triggering authentication. When the access JWT
        /// reports that it needs refreshing, the stored refresh JWT is exchanged for a new access
        /// token. Callers read AccessToken for their header only after this returns, so they pick
        /// up the renewed value.
        /// </summary>
        private void EnsureValidAccessToken()
        {
            if (_settingsWorker.Settings.ServiceToken == null)
            {
                throw new ArgumentException("Service Authentication token is not set");
            }

            if (_settingsWorker.Settings.ServiceToken.AccessJwt.NeedsRefreshing)
            {
                RenewAccessToken(_settingsWorker.Settings.ServiceToken.RefreshJwt);
            }
        }

        /// <summary>
        /// Posts the refresh token's raw text to auth/token and validates the reply against the
        /// stored public key. Only the new AccessToken is copied into the stored ServiceToken; the
        /// refresh token and every other stored field are kept. This method calls Execute directly
        /// rather than EnsureValidAccessToken, so a refresh never triggers another refresh.
        /// </summary>
        private void RenewAccessToken(Jwt refreshToken)
        {
            try
            {
                Log.Logger.Debug("Refreshing access token");

                var request = new RestRequest
                {
                    Resource = "auth/token",
                    Method = Method.POST,
                    RequestFormat = DataFormat.Json,
                    Timeout = 10000
                };
                request.AddBody(new
                {
                    refreshToken = refreshToken.RawToken
                });

                var serviceToken = Execute<ServiceToken>(request);

                if (!serviceToken.IsValid(_settingsWorker.Settings.PublicKey))
                {
                    throw new PrinetorWorkerException("Authentication token failed validation");
                }

                _settingsWorker.Settings.ServiceToken.AccessToken = serviceToken.AccessToken;
                _settingsWorker.SaveSettings();
            }
            catch (Exception ex)
            {
                Log.Logger.Error(string.Format("Failed to authenticating with service during token refresh. Error: {0}",
                    ex.Message));
                throw;
            }
        }

        
        /// <summary>
        /// The service returns organization settings inside a wrapper; only its Settings property
        /// is handed back.
        /// </summary>
        public OrgSettings GetOrganizationSettings()
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = "orgs/current/settings",
                    Method = Method.GET,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var response = Execute<OrgSettingsWrapper>(request);
                return response.Settings;
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem getting organization settings from service:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Uses a 50-second timeout, longer than the 10 seconds of the other settings reads, and
        /// returns the reply directly without unwrapping it.
        /// </summary>
        public DeviceSettings GetDeviceSettings()
        {
            try
            {
                EnsureValidAccessToken();

                var request = new RestRequest
                {
                    Resource = "devices/current/settings",
                    Method = Method.GET,
                    Timeout = 50000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                return Execute<DeviceSettings>(request);
            }
            catch (PrinetorWorkerApiException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug("Problem getting organization settings from service:" + ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Downloads the key text with a plain WebClient instead of Execute: no client headers, no
        /// bearer token, and no status-to-exception mapping beyond what WebClient throws itself.
        /// Any failure is logged at info level and rethrown unchanged.
        /// </summary>
        public string GetPublicSigningKey()
        {
            try
            {
                Log.Logger.Debug("Downloading signing key from service.");
                using (WebClient webClient = new WebClient())
                {
                    return webClient.DownloadString(PublicKeyUrl);
                }
            }
            catch (Exception)
            {
                Log.Logger.Info("Problem downloading signing key from service.");
                throw;
            }
        }

        /// <summary>
        /// Downloads the audience collection and flags as Master the first audience whose id equals
        /// the organization GUID in the stored access token's payload. If no audience matches,
        /// First throws InvalidOperationException, which the last catch logs and rethrows.
        /// JSchemaReaderException and PrinetorWorkerApiException each get their own debug message
        /// before being rethrown.
        /// </summary>
        public AudienceCollection GetOrganizationAudiences()
        {
            try
            {
                EnsureValidAccessToken();

                Log.Logger.Debug("Downloading analysis rules from service.");
                var request = new RestRequest
                {
                    Resource = "schemas/default",
                    Method = Method.GET,
                    Timeout = 10000,
                    RequestFormat = DataFormat.Json
                };
                request.AddHeader("Authorization", "Bearer " + _settingsWorker.Settings.ServiceToken.AccessToken);

                var response = Execute<AudienceCollection>(request);

                // Only the first matching audience is flagged; every other audience keeps the
                // Master value it was deserialized with.
                response.Audiences.First(a => a.AudienceIdGuid == _settingsWorker.Settings.ServiceToken.AccessJwt.Payload.OrganizationGuid).Master = true;
                return response;
            }
            catch (JSchemaReaderException ex)
            {
                Log.Logger.Debug(string.Format("Problem reading analysis rules from service: {0}", ex.Message));
                throw;
            }
            catch (PrinetorWorkerApiException ex)
            {
                Log.Logger.Debug(string.Format("Problem getting organization schema from service: {0}, Message: {1}", ex.GetType().Name, ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Debug(string.Format("Problem getting organization schema from service: {0}, Message: {1}", ex.GetType().Name, ex.Message));
                throw;
            }
        }
    }
}
