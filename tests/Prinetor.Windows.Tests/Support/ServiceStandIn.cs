using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Prinetor.Windows.Tests.Support
{
    /// <summary>
    /// Runs the service stand-in (stubs/service, built with this project) with dotnet on a free
    /// port, and points the workers at it. The workers read these settings once, when their types
    /// are first used, so every test that uses them is in this collection.
    /// </summary>
    public sealed class ServiceStandIn : IDisposable
    {
        private readonly string _dll;
        private Process _process;

        public ServiceStandIn()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Prinetor.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            _dll = Directory.GetFiles(Path.Combine(root, "stubs", "service", "bin"), "ServiceStandIn.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Environment.SetEnvironmentVariable("PRINETOR_API_URL", Url);
            Environment.SetEnvironmentVariable("PRINETOR_PUBLIC_KEY_URL", Url + "/files/certs/public-prod.xml");
            Environment.SetEnvironmentVariable("HUBSPOT_FORMS_URL", Url + "/");
            Start();
        }

        public string Url { get; }

        /// <summary>
        /// Starts the stand-in and waits until it answers.
        /// </summary>
        public void Start()
        {
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{_dll}\" --urls {Url}") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.OutputDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            for (var i = 0; ; i++)
            {
                try
                {
                    new WebClient().DownloadString(Url + "/");
                    return;
                }
                catch (WebException) when (i < 120)
                {
                    Thread.Sleep(250);
                }
            }
        }

        public void Stop()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        public JObject State()
        {
            return JObject.Parse(new WebClient().DownloadString(Url + "/_standin/state"));
        }

        /// <summary>
        /// Posts to a control route: /_standin/reset, /_standin/refuse or /_standin/config.
        /// </summary>
        public void Control(string route, object body = null)
        {
            var client = new WebClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.UploadString(Url + "/_standin/" + route, JObject.FromObject(body ?? new { }).ToString());
        }

        public void Dispose()
        {
            Stop();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceStandIn>
    {
    }
}
