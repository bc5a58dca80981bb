using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Prinetor.Tests.Support;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;

namespace Prinetor.Tests.Ldap
{
    /// <summary>
    /// A fresh directory stand-in process for one test class (its state is in memory), killed on
    /// dispose, with its data file read for what the tests expect.
    /// </summary>
    public sealed class DirectoryStandIn : IDisposable
    {
        public const string DefaultQuery = "(&(objectClass=user)(objectCategory=person)(!(UserAccountControl:1.2.840.113556.1.4.803:=2))(mail=*))";
        private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
        public static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "data.json")));
        public static readonly string BaseDn = (string)Data["rootDSE"]["defaultNamingContext"];
        private readonly Process _node;

        public DirectoryStandIn()
        {
            var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(Stubs, "server.js"), "--port", "0", "--verbose" }) start.ArgumentList.Add(arg);
            _node = Process.Start(start);
            var listening = new TaskCompletionSource<string>();
            _node.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("listening ") ?? true) listening.TrySetResult(e.Data); };
            _node.ErrorDataReceived += (_, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
            _node.BeginOutputReadLine();
            _node.BeginErrorReadLine();
            if (!listening.Task.Wait(TimeSpan.FromSeconds(20)) || listening.Task.Result == null)
            {
                Dispose();
                throw new InvalidOperationException("directory stand-in did not start: " + string.Join("\n", Log));
            }
            Server = listening.Task.Result.Substring("listening ".Length);
        }

        public string Server { get; }

        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();

        public AdWorker Worker(ThreadMessageQueue<BasicThreadMessages> queue = null)
        {
            var password = new SecureString();
            foreach (var c in "Al1ce-Passw0rd!") password.AppendChar(c);
            return AdWorkerBehindLicence.Create(Server, "alice", "CORP", password, queue);
        }

        /// <summary>Paged search responses the stand-in sent for a filter holding the text.</summary>
        public int Pages(string filterText)
        {
            // The log comes in on another thread: a marked search shows when all before it is in.
            var marker = Guid.NewGuid().ToString("N");
            AdWorkerBehindLicence.Create(Server).FindOUs(marker, BaseDn, 1);
            if (!SpinWait.SpinUntil(() => Log.Any(l => l.Contains(marker)), 5000)) throw new TimeoutException("no log from the stand-in");
            return Log.Count(l => l.Contains(filterText) && l.Contains(" paged ask="));
        }

        /// <summary>The data file's entries of the object class, their attributes with the DN.</summary>
        public static IEnumerable<JObject> Entries(string objectClass) =>
            Data["entries"].Where(e => e["attributes"]["objectClass"].Values<string>().Contains(objectClass))
                .Select(e => { var a = (JObject)e["attributes"].DeepClone(); a["distinguishedName"] = e["dn"]; return a; });

        public static JObject User(string samAccountName) => Entries("user").Single(u => (string)u["sAMAccountName"] == samAccountName);

        public static JObject Ou(string name) => Entries("organizationalUnit").Single(o => (string)o["name"] == name);

        public static Guid GuidOf(JObject entry) => Guid.Parse((string)entry["objectGUID"]["guid"]);

        public static string Id(JObject entry) => GuidOf(entry).ToString("D");

        public static string Dn(JObject entry) => (string)entry["distinguishedName"];

        public static AudienceCollection Audiences(string masterScope = null, string otherScope = null)
        {
            var master = AuditFixtures.Audience(Guid.NewGuid().ToString(), true);
            var other = AuditFixtures.Audience(Guid.NewGuid().ToString());
            if (masterScope != null) master.RawScopes = new[] { masterScope };
            if (otherScope != null) other.RawScopes = new[] { otherScope };
            return new AudienceCollection { Audiences = { master, other }, Identifiers = new[] { "department" } };
        }

        public void Dispose()
        {
            _node.Kill();
            _node.WaitForExit();
            _node.Dispose();
        }

        private static string FindStubs(string dir)
        {
            var stubs = Path.Combine(dir, "stubs", "directory");
            return File.Exists(Path.Combine(stubs, "server.js")) ? stubs : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
