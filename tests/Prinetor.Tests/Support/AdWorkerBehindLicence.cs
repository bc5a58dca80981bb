using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using Prinetor.Windows.Shared.Helpers;
using Prinetor.Windows.Shared.Workers.Audit;

namespace Prinetor.Tests.Support
{
    /// <summary>
    /// The AdWorker constructor registers a schema licence that is not there, and that refusal
    /// stays. Tests begin behind it: the worker is made without its constructor and given the
    /// fields the constructor would have set.
    /// </summary>
    public static class AdWorkerBehindLicence
    {
        public static AdWorker Create(string server, string username = null, string domain = null, SecureString password = null,
            ThreadMessageQueue<BasicThreadMessages> messageQueue = null)
        {
            var worker = (AdWorker)RuntimeHelpers.GetUninitializedObject(typeof(AdWorker));
            Set(worker, "server", server);
            Set(worker, "username", username);
            Set(worker, "domain", domain);
            Set(worker, "password", password);
            Set(worker, "_messageQueue", messageQueue ?? new ThreadMessageQueue<BasicThreadMessages>());
            return worker;
        }

        private static void Set(AdWorker worker, string field, object value)
        {
            typeof(AdWorker).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(worker, value);
        }
    }
}
