/*
 * Reads and updates Active Directory over LDAP, and audits its users against JSON schemas. An
 * audit reads the root DSE for the default naming context and the highest committed USN, then runs
 * one paged search per scope taken from the audiences. It validates each user against every
 * audience's schema in parallel and sends one result per user per audience to the results store.
 * The USN read at the start becomes the bookmark that a later incremental audit turns into a
 * uSNChanged filter. All LDAP traffic shares one lazily created connection. The other public
 * methods look up users and OUs, read schema attribute names, and add, replace or remove a single
 * user attribute.
 */
using Valridor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using Zetetic.Ldap;
using Zetetic.Ldap.Schema;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security;
using System.Threading;

namespace Prinetor.Windows.Shared.Workers.Audit
{
    public class AdWorker
    {
        /// <summary>
        /// Connection details from the constructor. A non-empty username makes Connection bind with
        /// explicit Negotiate credentials; otherwise the process's own credentials are used.
        /// </summary>
        private readonly string domain;
        private readonly string server;
        private readonly string username;
        private readonly SecureString password;
        /// <summary>
        /// Created on the first use of Connection and reused for every later request, including the
        /// searches run from parallel audit threads.
        /// </summary>
        private LdapConnection _connection;

        /// <summary>
        /// Schema cache, filled on the first call to FindAttributes or InitializeUserAttributeNames
        /// and kept for the object's lifetime. userAttributeList caches the derived attribute list
        /// the same way.
        /// </summary>
        private AdsSchemaInfo schemaInfo;
        private List<AttributeSchema> userAttributeList;
        /// <summary>
        /// Number of entries requested in each page of an audit search; the server's cookie decides
        /// how many pages follow.
        /// </summary>
        private const int PageSize = 900;

        /// <summary>
        /// Always fetched during an audit through CompilePropertiesNeeded. Also passed as the
        /// manager's attributes when an audited user's manager is looked up.
        /// </summary>
        public static readonly string[] BasicUserAttributes = new[] { "displayname", "givenname", "sn", "distinguishedname", "objectguid", "mail", "name", "msRTCSIP-PrimaryUserAddress" };

        /// <summary>
        /// Chooses the attribute that FindUser matches on: userPrincipalName, mail, objectGUID or
        /// distinguishedName.
        /// </summary>
        public enum SearchProperty { Upn, Email, objectGuid, DistinguishedName };
        /// <summary>
        /// Raised once per audited user from the parallel audit loop, so handlers run on worker
        /// threads and may run at the same time.
        /// </summary>
        public event AuditProgressEventHandler AuditProgress;

        /// <summary>
        /// Read between audit pages by PauseIfRequested. When the caller passes no queue, a private
        /// empty one is created, so the audit can only be paused through a queue supplied to the
        /// constructor.
        /// </summary>
        private ThreadMessageQueue<BasicThreadMessages> _messageQueue;

        /// <summary>
        /// Constructor
        /// </summary>
        public AdWorker(string Server, string Username = null, string Domain = null, SecureString Password = null,
            ThreadMessageQueue<BasicThreadMessages> messageQueue = null)
        {
            _messageQueue = messageQueue ?? new ThreadMessageQueue<BasicThreadMessages>();
            server = Server;
            domain = Domain;
            username = Username;
            password = Password;

            // Registers with Newtonsoft.Json.Schema on every construction, before CheckUser
            // validates any user against a schema.
            License.RegisterLicense("YOUR-JSONSCHEMA-LICENSE-KEY");
        }

        /// <summary>
        /// Perform a full audit of AD
        /// </summary>
        public void FullAudit(AudienceCollection audiences, string ldapFilter, IAuditResultsStore auditResultStore)
        {
            // The new bookmark is discarded. With no last bookmark the search has no uSNChanged
            // filter, so every matching user is audited and counted in TotalRecords.
            AdSyncBookmark newBookmark;
            Audit(audiences, ldapFilter, auditResultStore, out newBookmark);
        }

        /// <summary>
        /// Perform an incremental audit (note lastBookmark can be null)
        /// </summary>
        public AdSyncBookmark IncrementalAudit(AudienceCollection audiences, string ldapFilter, IAuditResultsStore auditResultStore, AdSyncBookmark lastBookmark)
        {
            // A null bookmark, or one with an empty USN, runs like a full audit. The returned
            // bookmark holds the USN read at the start of this run and is the one to pass to the
            // next call.
            AdSyncBookmark newBookmark;
            Audit(audiences, ldapFilter, auditResultStore, out newBookmark, lastBookmark);
            return newBookmark;
        }

        /// <summary>
        /// Builds a subtree search under baseDN for the given filter and attributes. SizeLimit is
        /// raised to int.MaxValue so the client sets no cap, and the DomainScope option tells
        /// Active Directory not to return referrals to other domains. Audit attaches the paging
        /// control afterwards.
        /// </summary>
        private SearchRequest CreateAllUsersSearchRequest(string[] attributesToFetch, string baseDN, string ldapFilter)
        {
            Log.Logger.Debug($"Creating search request. baseDN: {baseDN}, filter: {ldapFilter}");
            SearchRequest request = new SearchRequest(
                baseDN, ldapFilter,
                SearchScope.Subtree, attributesToFetch);

            request.SizeLimit = int.MaxValue;

            SearchOptionsControl searchOptions = new SearchOptionsControl(SearchOption.DomainScope);
            request.Controls.Add(searchOptions);

            return request;
        }

        /// <summary>
        /// Runs both audit kinds. The base DN and the bookmark flag come first, then the filter is
        /// filled in, then the new USN is read before any user is searched. A change made while the
        /// search runs therefore gets a higher USN and falls inside the next incremental range.
        /// Every exception leaves as AuditWorkerConnectionException for LDAP connection failures or
        /// as AuditWorkerException for anything else.
        /// </summary>
        private void Audit(AudienceCollection orgAudiences, string ldapFilter, IAuditResultsStore auditResultStore, out AdSyncBookmark newBookmark, AdSyncBookmark bookmark = null)
        {
            try
            {
                bool isIncremental = false;

                // Timer start
                long startTicks = Stopwatch.GetTimestamp();

                // Find base dn                
                string baseDn = GetDefaultDn();

                // If there is a last bookmark then this is an incremental sync
                if (bookmark != null && !string.IsNullOrEmpty(bookmark.HighestCommittedUsn))
                {
                    // Example: a bookmark with USN "5000" makes this an incremental run, while a
                    // null bookmark or an empty USN leaves it a full run.
                    isIncremental = true;
                }

                // Fill in ldap filter template
                ldapFilter = BuildLdapFilter(ldapFilter, isIncremental, bookmark);

                // Get highest committed USN
                newBookmark = new AdSyncBookmark() { HighestCommittedUsn = GetHighestCommittedUsn() };

                // First throws when no audience is marked Master; the outer catch wraps that error
                // into AuditWorkerException.
                var masterAudience = orgAudiences.Audiences.First(a => a.Master);

                // Build list scopes out of audiences
                if (masterAudience.Scopes.Count == 0)
                {
                    // Adds the base DN to the caller's own master audience, so the collection
                    // passed in is changed and keeps that scope after the call.
                    masterAudience.AddScope(new OU() { DistinguishedName = baseDn, Name = baseDn });
                }

                // The scopes of all audiences are merged and passed through
                // DnHelper.PruneSubDNsFromList. A null result falls back to the whole base DN, and
                // each remaining scope gets its own paged search.
                var scopes = DnHelper.PruneSubDNsFromList(orgAudiences.Audiences.SelectMany(i => i.Scopes).ToList());
                
                if(scopes == null)
                {
                    scopes = new List<OU>() { new OU() { DistinguishedName = baseDn } };
                }

                // Get a distinct list of the properties needed to test users in the given scopes
                var properties = CompilePropertiesNeeded(orgAudiences);

                foreach (var scope in scopes)
                {
                    try
                    {
                        Log.Logger.Debug($"Analyzing DN: {scope.DistinguishedName}, ldapfilter: {ldapFilter}, server: {server}");

                        // The same property list is requested in every scope. It also decides,
                        // further down, whether managers are looked up.
                        var request = CreateAllUsersSearchRequest(properties.ToArray(), scope.DistinguishedName, ldapFilter);

                        // Create paging and page settings.
                        PageResultRequestControl pageRequest = new PageResultRequestControl(PageSize);
                        // The control object stays attached to the request. Setting its Cookie
                        // after each response makes the next SendRequest fetch the following page.
                        request.Controls.Add(pageRequest);

                        // Reset for each scope, so each scope's counts are added to the store
                        // separately after its last page.
                        int recordsAudited = 0;

                        // Walk through all the pages
                        // Page through results in chunks of PageSize
                        do
                        {
                            // Runs on the shared connection. An LdapException here is a connection
                            // failure and ends the whole audit through the outer catch.
                            var response = Connection.SendRequest(request) as SearchResponse;

                            // Find the response control and use the cookie it sends
                            foreach (DirectoryControl responseControl in response.Controls)
                            {
                                if (responseControl is PageResultResponseControl)
                                {
                                    // An empty cookie from the server marks the last page and ends
                                    // the do-while loop.
                                    pageRequest.Cookie = ((PageResultResponseControl)responseControl).Cookie;
                                    break;
                                }
                            }

                            // Set max parallelism to approx 75% of available cores
                            var parallelOptions = new ParallelOptions
                            {
                                MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75))
                            };

                            // Wrap in Parallel.Foreach to speed up audit
                            Parallel.ForEach(
                                response.Entries.Cast<SearchResultEntry>(),
                                parallelOptions,
                                sre =>
                                {
                                    // Runs on pool threads. With 8 cores the limit is Ceiling(6.0)
                                    // = 6 users at once, and a single core still gets
                                    // Ceiling(0.75) = 1. The store's AddResult and the progress
                                    // handlers are therefore called from several threads at once.
                                    var user = new User(sre);

                                    // Add manager attribtues to user if they are needed
                                    if (properties.Contains("manager"))
                                    {
                                        // One extra FindUser request for each user that has a
                                        // manager, made only when some schema or identifier lists
                                        // "manager". The manager gets BasicUserAttributes plus the
                                        // attributes FindUser always adds.
                                        user = AddManagerToUser(user, baseDn, BasicUserAttributes);
                                    }

                                    // Raise audit progress event that an audited user is found
                                    OnProgress(new AuditProgressAuditedUserEventArgs(AuditProgressEventType.AuditedUser, user.UserName));

                                    // Create one result per audience per user
                                    foreach (var audience in orgAudiences.Audiences)
                                    {
                                        // Check each agains audiences
                                        var result = CheckUser(user, audience);

                                        // Save results 
                                        auditResultStore.AddResult(result);
                                    }
                                });

                            // Counted after the whole page, since Parallel.ForEach returns only
                            // when every entry is done.
                            recordsAudited += response.Entries.Count;

                            // Pause the thread (does nothing if Pause isn't requested)
                            PauseIfRequested();

                        } while (pageRequest.Cookie.Length > 0);

                        // In an incremental audit the update count == 0
                        var totalRecords = isIncremental ? 0 : recordsAudited;

                        // Example: a full audit of two scopes with 1200 and 300 users adds 1500 to
                        // both counters. An incremental run adds its changed users to
                        // RecordsAudited and nothing to TotalRecords.
                        auditResultStore.TotalRecords += totalRecords;
                        auditResultStore.RecordsAudited += recordsAudited;
                    }
                    catch (DirectoryException ex) when (!(ex is LdapException))
                    {
                        Log.Logger.Warn($"Problem analyzing {scope.DistinguishedName}: {ex.Message}");
                        // A failed search in one scope is logged and the next scope is still searched;
                        // a lost connection (LdapException) ends the audit below.
                        // Pages already processed in the failed scope have stored their results,
                        // but none of that scope's records are added to the counts.
                        continue;
                    }
                }

                // End timer
                TimeSpan timespan = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - startTicks) / (double)Stopwatch.Frequency);
                Log.Logger.Debug($"Analysis completed in {timespan.TotalSeconds}s");

            }
            catch (LdapException ex)
            {
                // An LdapException from any step, including the root DSE reads and the page
                // searches, reaches the caller as a connection error.
                throw new AuditWorkerConnectionException(ex);
            }
            catch (AuditWorkerConnectionException)
            {
                // Connection errors already wrapped by GetDefaultDn or GetHighestCommittedUsn pass
                // through unchanged, rather than being wrapped again by the general catch below.
                throw;
            }
            catch (Exception ex)
            {
                Log.Logger.Error($"Error during audit: {ex.Message}");
                // Everything else, such as a missing master audience or a USN that long.Parse
                // rejects, is logged and wrapped.
                throw new AuditWorkerException("Error during audit", ex);
            }
        }

        /// <summary>
        /// Collects the attribute names a search must return: each property key and required name
        /// from every audience's schema, the collection's identifiers, and BasicUserAttributes.
        /// Distinct uses the default case-sensitive string comparison, so names that differ only in
        /// case stay as separate entries in the requested list.
        /// </summary>
        private List<string> CompilePropertiesNeeded(
            AudienceCollection orgAudiences)
        {
            var needed = new List<string>();

            var schemas = orgAudiences.Audiences.Select(i => i.Schema).ToList();

            var props = schemas.SelectMany(s => s.Properties.Keys).ToList();

            var req = schemas.SelectMany(s => s.Required).ToList();

            var ids = orgAudiences.Identifiers.ToList();

            needed.AddRange(props);
            needed.AddRange(req);
            needed.AddRange(ids);
            needed.AddRange(BasicUserAttributes);

            return needed.Distinct().ToList();
        }

        /// <summary>
        /// Fills the #ADDITIONAL-FILTERS# placeholder in the caller's filter. Example: with
        /// bookmark USN "5000", "(&amp;(objectClass=user)#ADDITIONAL-FILTERS#)" becomes
        /// "(&amp;(objectClass=user)(uSNChanged&gt;=5001))", while a full audit replaces the
        /// placeholder with nothing. A filter without the placeholder is returned unchanged.
        /// </summary>
        private string BuildLdapFilter(string ldapFilter, bool isIncremental, AdSyncBookmark bookmark)
        {
            const string templateName = "#ADDITIONAL-FILTERS#";

            // Build additional filters: entries changed after the bookmark's USN, not at it
            string additionalFilters = isIncremental ? $"(uSNChanged>={long.Parse(bookmark.HighestCommittedUsn) + 1})" : string.Empty;

            return ldapFilter.Replace(templateName, additionalFilters);
        }

        /// <summary>
        /// Checks the queue once without waiting; with no message, the audit goes straight on.
        /// After a Pause message it blocks the audit thread, sleeping 200 ms between reads of the
        /// queue, until a Continue or any other message arrives. Further Pause messages keep it
        /// waiting. Because it runs after each page, a pause takes effect only once the current
        /// page is fully processed.
        /// </summary>
        private void PauseIfRequested()
        {
            var pause = true;

            if (_messageQueue.TryDequeue(out var message))
            {
                while (pause)
                {
                    switch (message)
                    {
                        case BasicThreadMessages.Pause:
                            pause = true;
                            break;

                        case BasicThreadMessages.Continue:
                            pause = false;
                            // continue jumps back to the while test, which now sees pause as
                            // false, so the loop ends without another sleep.
                            continue;

                        default:
                            pause = false;
                            continue;
                    }

                    Thread.Sleep(200);

                    _messageQueue.TryDequeue(out message);
                }
            }
        }

        /// <summary>
        /// Serializes the user with ToJson and validates it against the audience's JSON schema. The
        /// boolean from IsValid is ignored; the outcome is carried by the error list, with one
        /// AuditError per validation error. An empty list means the user meets that audience's
        /// schema.
        /// </summary>
        private AuditResult CheckUser(User user, Audience audience)
        {
            IList<ValidationError> errors;

            user.ToJson().IsValid(audience.Schema, out errors);

            var auditErrors = new List<AuditError>();

            foreach (var validationError in errors)
            {
                auditErrors.Add(new AuditError(validationError, audience));
            }

            return new AuditResult(user, auditErrors);
        }

        /// <summary>
        /// Raises AuditProgress only when at least one handler is attached. It is virtual, so
        /// subclasses can observe progress.
        /// </summary>
        protected virtual void OnProgress(AuditProgressEventArgs e)
        {
            if (AuditProgress != null)
                AuditProgress(this, e);
        }

        /// <summary>
        /// Gets the Ldap Connection object
        /// </summary>
        public LdapConnection Connection
        {
            // Creates the connection on first access only; later calls return the cached object.
            // In Audit the first access comes from GetDefaultDn, before any parallel work starts.
            get
            {
                if (_connection != null)
                {
                    return _connection;
                }

                var ldapDirIdentifier = new LdapDirectoryIdentifier(server);

                if (!string.IsNullOrEmpty(username))
                {
                    Log.Logger.Debug($"Get LdapConnection with creds: {username}, {domain}, {server}");
                    // Username, SecureString password and domain go into a NetworkCredential, and
                    // Negotiate lets Windows choose Kerberos or NTLM.
                    var networkCredentials = new NetworkCredential(username, password, domain);
                    _connection = new LdapConnection(ldapDirIdentifier, networkCredentials, AuthType.Negotiate);
                }
                else
                {
                    Log.Logger.Debug($"Get LdapConnection with current user credentials. {server}");
                    // Without a username, the connection binds as the account the process runs
                    // under.
                    _connection = new LdapConnection(ldapDirIdentifier);
                }

                // Active Directory speaks LDAP version 3; the paging and search controls need it.
                _connection.SessionOptions.ProtocolVersion = 3;

                return _connection;
            }
        }

        /// <summary>
        /// Gets search result for basic rootDSE attributes
        /// </summary>
        private SearchResultEntry GetBaseAttributes()
        {
            // An empty base DN with base scope reads the root DSE. Both attributes this class
            // needs come back in one entry, though GetDefaultDn and GetHighestCommittedUsn each
            // send their own request.
            var rootReq = new SearchRequest(string.Empty, "(objectclass=*)", SearchScope.Base, new string[] { "defaultNamingContext", "highestCommittedUSN" });
            var rootRes = Connection.SendRequest(rootReq) as SearchResponse;

            if (rootRes == null || rootRes.Entries.Count <= 0)
            {
                // The callers' general catch catches this exception again and wraps it in another
                // AuditWorkerException.
                throw new AuditWorkerException("Failed to find the Active Directory root.");
            }

            return rootRes.Entries[0];
        }

        public string GetDefaultDn()
        {
            Log.Logger.Debug("Finding BaseDN.");

            try
            {
                var rootResSingleEntry = GetBaseAttributes();

                // The default naming context is the domain's root DN; Audit uses it as the search
                // base when no scope is given.
                var defaultDn = (string)rootResSingleEntry.Attributes["defaultNamingContext"][0];

                Log.Logger.Debug($"Found default naming context for directory {server}: {defaultDn}");

                return defaultDn;
            }
            catch (LdapException ex)
            {
                throw new AuditWorkerConnectionException(ex);
            }
            catch (Exception ex)
            {
                throw new AuditWorkerException("Error finding base DN", ex);
            }
        }

        public string GetHighestCommittedUsn()
        {
            try
            {
                var rootResSingleEntry = GetBaseAttributes();

                // The USN is kept as a string; an incremental filter asks for the USNs above it.
                var highestCommittedUsn = (string)rootResSingleEntry.Attributes["highestCommittedUSN"][0];

                Log.Logger.Debug($"Found highest committed USN: {highestCommittedUsn}");

                return highestCommittedUsn;
            }
            catch (LdapException ex)
            {
                throw new AuditWorkerConnectionException(ex);
            }
            catch (Exception ex)
            {
                throw new AuditWorkerException("Error finding highest committed USN", ex);
            }
        }

        /// <summary>
        /// Escapes the characters that have meaning in an LDAP filter value as a backslash plus two
        /// hex digits, so the value is matched literally rather than read as filter syntax.
        /// Example: "Smith (IT)*" becomes "Smith \28IT\29\2a". Working one character at a time
        /// means the backslashes added here are never escaped a second time. Null and empty input
        /// come back unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var escaped = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Searches the subtree under baseDN for an exact match on one attribute and returns the
        /// first entry, or null when nothing matches. manager, distinguishedName, objectGUID, mail,
        /// displayName and userPrincipalName are always added to the requested attributes. Callers
        /// such as SetAdInfo and FindManagerDistinguishedName can therefore pass one name or none
        /// and still build a User or read the DN.
        /// </summary>
        private SearchResultEntry FindUser(SearchProperty property, string searchTerm, string[] properties, string baseDN)
        {
            string searchProperty;
            switch (property)
            {
                case SearchProperty.Upn:
                    searchProperty = "userPrincipalName";
                    break;
                case SearchProperty.Email:
                    searchProperty = "mail";
                    break;
                case SearchProperty.objectGuid:
                    searchProperty = "objectGUID";
                    break;
                case SearchProperty.DistinguishedName:
                    searchProperty = "distinguishedName";
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(property), property, null);
            }


            Log.Logger.Debug($"Finding user by {searchProperty}, {searchTerm}, under {baseDN}");

            // objectGUID terms already arrive as backslash-hex octet strings from
            // ConvertGuidToOctetString. Escaping them would turn each backslash into \5c, and the
            // search would not match.
            var filterValue = property == SearchProperty.objectGuid ? searchTerm : EscapeLdapFilterValue(searchTerm);

            var request = new SearchRequest(
                baseDN, "(" + searchProperty + "=" + filterValue + ")",
                SearchScope.Subtree, properties);

            if (!request.Attributes.Contains("manager")) request.Attributes.Add("manager");
            if (!request.Attributes.Contains("distinguishedName")) request.Attributes.Add("distinguishedName");
            if (!request.Attributes.Contains("objectGUID")) request.Attributes.Add("objectGUID");
            if (!request.Attributes.Contains("mail")) request.Attributes.Add("mail");
            if (!request.Attributes.Contains("displayName")) request.Attributes.Add("displayName");
            if (!request.Attributes.Contains("userPrincipalName")) request.Attributes.Add("userPrincipalName");

            var response = Connection.SendRequest(request) as SearchResponse;

            if (response != null && response.Entries.Count > 0)
            {
                // Only the first entry is used; with several matches, the rest are ignored.
                var sre = response.Entries[0];
                Log.Logger.Debug("Found User DN: " + sre.DistinguishedName);

                return sre;
            }

            Log.Logger.Debug("Didn't find: " + request.Filter);
            return null;
        }

        /// <summary>
        /// Returns the user-class attribute names that start with searchTerm, compared ignoring
        /// case. The schema and the attribute list are loaded on the first call and served from the
        /// cached fields after that. Null or empty input throws ArgumentException before any LDAP
        /// traffic.
        /// </summary>
        public List<AttributeSchema> FindAttributes(string searchTerm)
        {
            Log.Logger.Debug($"Finding attributes matching '{searchTerm}'");

            if (string.IsNullOrEmpty(searchTerm))
            {
                throw new ArgumentException("Search term cannot be null", "searchTerm");
            }

            searchTerm = searchTerm.ToLower();

            // Get schema if it hasn't been already
            if (schemaInfo == null)
            {
                schemaInfo = new AdsSchemaInfo();
                schemaInfo.Initialize(Connection);
            }

            // Initialize user attributes if it hasn't been already
            if (userAttributeList == null)
            {
                userAttributeList = InitializeUserAttributeNames();
            }

            var attrs = userAttributeList.Where(a => a.DisplayName.StartsWith(searchTerm, StringComparison.OrdinalIgnoreCase)).ToList();

            Log.Logger.Debug($"Found {attrs.Count()} matching attributes");

            return attrs.ToList<AttributeSchema>();
        }

        /// <summary>
        /// Walks the object-class chain from user through each SuperiorClassName up to top,
        /// collecting the MayHave and MustHave attributes whose type is a string type or a 32- or
        /// 64-bit integer. An attribute whose DisplayName is already in the list is skipped, so the
        /// first class in the chain that defines it wins. The walk also stops when a class name is
        /// not found in the schema. The result is cached in userAttributeList and returned.
        /// </summary>
        private List<AttributeSchema> InitializeUserAttributeNames()
        {
            List<AttributeSchema> attrs = new List<AttributeSchema>();

            // Get schema if it hasn't been already
            if (schemaInfo == null)
            {
                schemaInfo = new AdsSchemaInfo();
                schemaInfo.Initialize(Connection);
            }

            string objectClassName = "user";

            while (true)
            {

                var objectClass = schemaInfo.ObjectClasses.FirstOrDefault(o => o.DisplayName.ToLower() == objectClassName);

                if (objectClass != null)
                {
                    var typesFilter = new List<AttrLangType>() {
                        AttrLangType.CaseInsensitiveString,
                        AttrLangType.DirectoryString,
                        AttrLangType.Int32,
                        AttrLangType.Int64,
                        AttrLangType.PrintableString};

                    var allAttrs = new List<AttributeSchema>();
                    allAttrs.AddRange(objectClass.MayHave.Where(a => typesFilter.Contains(a.LangType)).ToList());
                    allAttrs.AddRange(objectClass.MustHave.Where(a => typesFilter.Contains(a.LangType)).ToList());

                    foreach(var attr in allAttrs)
                    {
                        if (!attrs.Any(a => a.DisplayName == attr.DisplayName)) attrs.Add(attr);
                    }
                }

                // We have reached the last object class in the chain of superior classes
                if (objectClassName.ToLower() == "top" || objectClass == null)
                {
                    break;
                }

                // Get the superior class so we can traverse up the chain
                objectClassName = objectClass.SuperiorClassName.ToLower();                
            }

            userAttributeList = attrs;
            return attrs;
        }

        /// <summary>
        /// Returns the attribute's first value read as a string, or null when the entry lacks the
        /// attribute.
        /// </summary>
        protected static string StringOrNull(SearchResultEntry se, string attrName)
        {
            if (se.Attributes.Contains(attrName)) return se.Attributes[attrName].GetValues(typeof(string))[0].ToString();
            return null;
        }
        
        /// <summary>
        /// Finds one user by the chosen attribute and attaches the manager. A missing user raises
        /// AdException, while a missing manager leaves Manager unset.
        /// </summary>
        public User GetUser(SearchProperty by, string search, string[] properties, string baseDN, string[] managerProperties)
        {
            var sre = this.FindUser(by, search, properties, baseDN);
            if (sre == null)
            {
                throw new AdException($"User not found {search}");
            }

            var user = new User(sre);
            user = AddManagerToUser(user, baseDN, managerProperties);

            return user;
        }

        /// <summary>
        /// Guid.ToByteArray gives the byte order in which Active Directory stores objectGUID, so
        /// the octet string built from it matches the stored value.
        /// </summary>
        public User GetUser(Guid objectGuid, string[] properties, string baseDN, string[] managerProperties)
        {
            var sre = this.FindUser(SearchProperty.objectGuid, this.ConvertGuidToOctetString(objectGuid.ToByteArray()),
                properties, baseDN);
            if (sre == null)
            {
                throw new AdException($"User not found {objectGuid}");
            }

            var user = new User(sre);

            user = AddManagerToUser(user, baseDN, managerProperties);

            return user;
        }

        /// <summary>
        /// Looks up the manager by the manager DN read into the user and stores the result as the
        /// user's Manager. No lookup is made, and the user is returned unchanged, when that DN is
        /// empty or managerProperties is empty.
        /// </summary>
        private User AddManagerToUser(User user, string baseDN, string[] managerProperties)
        {
            if (string.IsNullOrEmpty(user.ManagerDistinguishedName))
            {
                Log.Logger.Debug($"No manager set for user {user.ObjectGuid}");
                return user;
            }

            if (managerProperties.Length != 0)
            {
                var managerSre = this.FindUser(SearchProperty.DistinguishedName, user.ManagerDistinguishedName,
                    managerProperties, baseDN);

                if (managerSre != null)
                {
                    user.Manager = new User(managerSre);
                }
            }

            return user;
        }

        /// <summary>
        /// Formats each byte as a backslash and two lowercase hex digits, the form an LDAP filter
        /// uses to match binary values. Example: bytes 0x0A, 0xFF become "\0a\ff", and a 16-byte
        /// GUID gives 48 characters.
        /// </summary>
        private string ConvertGuidToOctetString(byte[] byteGuid)
        {
            string strGUID = "";
            foreach (byte b in byteGuid)
                strGUID = strGUID + "\\" + b.ToString("x2");
            return strGUID;
        }

        /// <summary>
        /// Builds one OR filter of prefix matches on the whole search text in givenName, sn and
        /// mail, plus givenName and sn prefix matches for each space-separated word. Example: "Ann
        /// Lee" yields (|(givenName=Ann Lee*)(sn=Ann Lee*)(mail=Ann
        /// Lee*)(givenName=Ann*)(sn=Ann*)(givenName=Lee*)(sn=Lee*)). Each word and the whole term
        /// are escaped first.
        /// </summary>
        public List<User> FindUsers(string search, string baseDN, int maxResults)
        {
            string[] properties = { "distinguishedName", "objectGUID", "description", "givenName", "sn", "mail", "userPrincipalName", "name" };

            // Just in case the user enters more than one word, we will search firstname and surname
            string[] searchArr = search.Split(' ');
            string wordsInSearch = "";

            foreach (var word in searchArr)
            {
                var escapedWord = EscapeLdapFilterValue(word);
                wordsInSearch += $"(givenName={escapedWord}*)(sn={escapedWord}*)";
            }

            var escapedSearch = EscapeLdapFilterValue(search);

            var filter =
                $"(|(givenName={escapedSearch}*)(sn={escapedSearch}*)(mail={escapedSearch}*){wordsInSearch})";

            var request = new SearchRequest(baseDN, filter, SearchScope.Subtree, properties);
            // When more entries match than maxResults, the server reports a size-limit error; the
            // catch below keeps the entries it did return.
            request.SizeLimit = maxResults;
            Log.Logger.Debug($"Searching {baseDN} for {filter}");

            SearchResponse response = null;
            try
            {
                response = Connection.SendRequest(request) as SearchResponse;
            }
            catch (DirectoryOperationException ex)
            {
                // A DirectoryOperationException that carries a SearchResponse holds the partial
                // results. Any other failure is rethrown.
                if (ex.Response is SearchResponse) response = ex.Response as SearchResponse;
                else throw;
            }

            var results = new List<User>();
            if (response != null)
            {
                if (response.Entries?.Count > 0)
                {
                    Log.Logger.Debug($"Found {response.Entries.Count} matching people for search {search}");
                    results.AddRange(from SearchResultEntry sre in response.Entries select new User(sre));
                    return results;
                }
            }

            Log.Logger.Debug($"Didn't find any users for search '{search}'");
            return results;
        }

        /// <summary>
        /// Lists every organizational unit under baseDN through PagingHelper on the shared
        /// connection and maps each entry to an OU. An empty list comes back when none exist.
        /// </summary>
        public List<OU> FindOUs(string baseDN)
        {
            string[] properties = { "objectGuid", "name", "distinguishedName" };
            var filter = $"(objectCategory=organizationalUnit)";

            try
            {
                // Page through all results if we do get more than 1000. This process uses a cookie
                // built into the ldap 'page' protocol extension for active directory
                Log.Logger.Debug($"Finding OUs under {baseDN}");

                var ph = new PagingHelper
                {
                    MaxPages = 0,
                    Connection = Connection,
                    Attrs = properties,
                    Filter = filter,
                    DistinguishedName = baseDN
                };

                var results = ph.GetResults().ToList();

                var numResults = results.Count();

                Log.Logger.Debug($"Found {numResults} OUs in DN: {baseDN}, Filter: {filter}.");

                var orgUnits = new List<OU>();
                if (numResults > 0)
                {

                    orgUnits.AddRange(from SearchResultEntry sre in results select new OU(sre));
                    return orgUnits;
                }

                Log.Logger.Debug($"Didn't find any OUs in {baseDN}'");
                return orgUnits;
            }
            catch (DirectoryOperationException ex)
            {
                Log.Logger.Error($"Couldn't find OUs in DN: {baseDN}, Filter: {filter}");
                // Directory errors are logged with the DN and filter, then thrown again.
                throw ex;
            }
        }

        /// <summary>
        /// Finds OUs whose name contains the search text anywhere, up to maxResults. Example:
        /// "sales" gives (&amp;(objectCategory=organizationalUnit)(name=*sales*)). Size-limit
        /// errors keep the partial entries, as in FindUsers.
        /// </summary>
        public List<OU> FindOUs(string search, string baseDN, int maxResults)
        {
            Log.Logger.Debug($"Finding OUs matching {search}, under {baseDN}");

            string searchString = $"(&(objectCategory=organizationalUnit)(name=*{EscapeLdapFilterValue(search)}*))";

            var request = new SearchRequest(baseDN, searchString, SearchScope.Subtree, new string[0]);
            request.SizeLimit = maxResults;

            // Adding these two to the empty attribute list limits the returned attributes to name
            // and distinguishedName.
            if (!request.Attributes.Contains("name")) request.Attributes.Add("name");
            if (!request.Attributes.Contains("distinguishedName")) request.Attributes.Add("distinguishedName");

            SearchResponse response = null;
            try
            {
                response = Connection.SendRequest(request) as SearchResponse;
            }
            catch (DirectoryOperationException ex)
            {
                if (ex.Response is SearchResponse) response = ex.Response as SearchResponse;
                else throw;
            }

            var results = new List<OU>();
            if (response != null)
            {
                if (response.Entries?.Count > 0)
                {
                    Log.Logger.Debug($"Found {response.Entries.Count} matching OUs for search {search}");
                    results.AddRange(from SearchResultEntry sre in response.Entries select new OU(sre));
                    return results;
                }
            }

            Log.Logger.Debug($"Didn't find any OUs for search '{search}'");
            return results;
        }

        /// <summary>
        /// Resolves the manager's GUID to the DN that the manager attribute must hold. No
        /// attributes are requested beyond the ones FindUser always adds, and a missing manager
        /// raises AdException.
        /// </summary>
        private string FindManagerDistinguishedName(Guid managerObjectGuid, string baseDN)
        {
            var sre = FindUser(SearchProperty.objectGuid, ConvertGuidToOctetString(managerObjectGuid.ToByteArray()), new string[0], baseDN);
            if (sre == null) throw new AdException("Error updating AD, couldnt find manager");

            var dn = sre.DistinguishedName;

            Log.Logger.Debug("Found Manager DN: " + dn);
            return dn;
        }

        /// <summary>
        /// Writes one attribute of the user found by objectGUID. The user is read with propertyName
        /// requested, so the entry shows whether the attribute already has a value. Null or an
        /// empty string removes the attribute, an existing value is replaced, and otherwise the
        /// value is added. AdException passes through; any other error is wrapped in AdException.
        /// </summary>
        public void SetAdInfo(Guid objectGuid, string propertyName, object propertyValue, string baseDN)
        {
            try
            {
                SearchResultEntry sre = this.FindUser(SearchProperty.objectGuid, ConvertGuidToOctetString(objectGuid.ToByteArray()), new string[] { propertyName }, baseDN);
                if (sre == null)
                {
                    throw new AdException($"User not found {objectGuid.ToString("D")}");
                }

                // Remove the attribute if it has been set to null
                if (propertyValue == null || (propertyValue is string && string.IsNullOrEmpty((string)propertyValue)))
                {
                    RemoveAttribute(sre.DistinguishedName, propertyName);
                }
                else 
                {
                    // Workaround for manager attribute, we need to find DN of the manager being set
                    if (propertyName == "manager")
                    {
                        // For manager, the value is the Base64 form of the manager's GUID bytes.
                        // It is turned into the manager's DN, because the manager attribute holds
                        // a DN.
                        var managerObjectGuid = new Guid(Convert.FromBase64String((string)propertyValue));
                        propertyValue = FindManagerDistinguishedName(managerObjectGuid, baseDN);
                    }

                    // If the sre has the property already, then update
                    if (sre.Attributes.Contains(propertyName) || sre.Attributes.Contains(propertyName.ToLower()))
                    {
                        // Both the given name and its lowercase form are checked before Replace is
                        // chosen over Add.
                        UpdateAttribute(sre.DistinguishedName, propertyName, propertyValue);
                    }
                    // If the sre doesn't already have the attribute, add
                    else
                    {
                        AddAttribute(sre.DistinguishedName, propertyName, propertyValue);
                    }
                }
                
                Log.Logger.Debug($"Updated {objectGuid.ToString("D")}, {propertyName}");
            }
            catch (AdException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new AdException("Error updating AD", ex);
            }
        }

        /// <summary>
        /// Sends a Delete modification with no values, which removes every value of the attribute.
        /// Directory errors are logged at debug level and rethrown to SetAdInfo.
        /// </summary>
        private void RemoveAttribute(string dn, string attributeName)
        {
            try
            {
                var modifyRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Delete, attributeName);
                Connection.SendRequest(modifyRequest);
                Log.Logger.Debug($"{attributeName} removed successfully.");
            }
            catch (DirectoryOperationException ex)
            {
                Log.Logger.Debug($"Problem removing {attributeName} attribute in: {dn}, Message: {ex.Message}");
                throw;
            }
        }


        /// <summary>
        /// Adds the value to an attribute the user does not have yet. Errors are logged and
        /// rethrown.
        /// </summary>
        private void AddAttribute(string dn, string attributeName, object attributeValue)
        {
            try
            {
                var modifyRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Add, attributeName, attributeValue);
                Connection.SendRequest(modifyRequest);
                Log.Logger.Debug($"{attributeName} added successfully.");
            }
            catch (DirectoryOperationException ex)
            {
                Log.Logger.Debug($"Failed to add {attributeName} in: {dn}. Message: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Replace overwrites all existing values with the single new one. Errors are logged and
        /// rethrown.
        /// </summary>
        private void UpdateAttribute(string dn, string attributeName, object attributeValue)
        {
            try
            {
                var modifyRequest = new ModifyRequest(dn, DirectoryAttributeOperation.Replace, attributeName, attributeValue);
                Connection.SendRequest(modifyRequest);
                Log.Logger.Debug($"The {attributeName} attribute in: {dn} replaced successfully with a value");
            }
            catch (DirectoryOperationException ex)
            {
                Log.Logger.Debug($"Failed to update {attributeName} in: {dn}. Message: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Byte limit handed to ImageHelper.ResizeImage for the processed image.
        /// </summary>
        private const int MaxImageSizeInBytes = 100_000;

        /// <summary>
        /// Passes the image bytes through ImageHelper.ResizeImage with the size limit and returns
        /// the result as a byte array. Any failure, including null input rejected by MemoryStream,
        /// comes back as AdException.
        /// </summary>
        public static byte[] FormatAndSizeImageForAd(byte[] imageBytes) 
        {
            try
            {
                using (var stream = new System.IO.MemoryStream(imageBytes))
                {
                    stream.Position = 0;

                    // Change resolution and compress to make sure its a manageble size 
                    using (var resizedImage = ImageHelper.ResizeImage(stream, MaxImageSizeInBytes, 93))
                    {
                        return resizedImage.ToArray();
                    }
                }                
            }
            catch(Exception ex)
            {
                throw new AdException("Failed to process image", ex);
            }            
        }
    }
}
