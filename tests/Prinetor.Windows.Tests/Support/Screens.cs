using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Caliburn.Micro;
using Prinetor.Windows.Analyzer.Events;
using Prinetor.Windows.Shared.Models;
using Prinetor.Windows.Shared.Workers.Audit;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Xunit;

// The tests point the process-wide environment at their own folders and services.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prinetor.Windows.Tests.Support
{
    /// <summary>
    /// Collects the screen changes a view model asks for, from whichever thread it asks.
    /// </summary>
    public class ScreenRequests : IHandle<ChangeViewEvent>
    {
        private readonly BlockingCollection<ChangeViewEvent> _requests = new BlockingCollection<ChangeViewEvent>();

        public ScreenRequests(IEventAggregator eventAggregator)
        {
            eventAggregator.Subscribe(this);
        }

        public void Handle(ChangeViewEvent message)
        {
            _requests.Add(message);
        }

        public T Next<T>() where T : ChangeViewEvent
        {
            Assert.True(_requests.TryTake(out var request, TimeSpan.FromSeconds(60)), "No screen change was asked for.");
            return Assert.IsType<T>(request);
        }
    }

    public static class Folders
    {
        /// <summary>
        /// Mono takes the local application data folder from XDG_DATA_HOME, so a SettingsWorker
        /// made after this keeps its files in a new temporary folder, which is returned.
        /// </summary>
        public static string UseTempAppData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "prinetor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return folder;
        }
    }

    public static class Results
    {
        /// <summary>
        /// AdWorker's private CheckUser, as the audit calls it for each user; the worker is made
        /// without its constructor, which the schema licence refuses.
        /// </summary>
        public static AuditResult Check(Audience audience, params (string Name, object Value)[] properties)
        {
            var user = new User { ObjectGuidBytes = Guid.NewGuid().ToByteArray(), UserName = "user" };
            foreach (var (name, value) in properties)
            {
                user.Properties[name] = value;
            }
            var worker = FormatterServices.GetUninitializedObject(typeof(AdWorker));
            var checkUser = typeof(AdWorker).GetMethod("CheckUser", BindingFlags.Instance | BindingFlags.NonPublic);
            return (AuditResult)checkUser.Invoke(worker, new object[] { user, audience });
        }
    }
}
