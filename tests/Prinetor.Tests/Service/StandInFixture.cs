using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Prinetor.Windows.Shared.Workers.Prinetor;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using ServiceStandIn;
using Xunit;

namespace Prinetor.Tests.Service
{
    /// <summary>
    /// PrinetorWorker reads its addresses once, into static fields, so the port is chosen and the
    /// variables set when the test assembly loads, before any test touches the worker.
    /// </summary>
    public static class StandInAddress
    {
        public static string Url { get; private set; }

        [ModuleInitializer]
        public static void Choose()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("PRINETOR_API_URL", Url);
            Environment.SetEnvironmentVariable("PRINETOR_PUBLIC_KEY_URL", Url + ServiceStandIn.Host.PublicKeyPath);
        }
    }

    /// <summary>One stand-in on the chosen port for every service test.</summary>
    public sealed class StandInFixture : IDisposable
    {
        private WebApplication _app;

        public StandInFixture()
        {
            Assert.Equal(StandInAddress.Url, PrinetorWorker.BaseUrl);
            _app = ServiceStandIn.Host.Start(StandInAddress.Url);
            State = ServiceStandIn.Host.State(_app);
        }

        public StandInState State { get; }

        /// <summary>Runs the action with nothing listening on the service's port.</summary>
        public void WhileStopped(Action action)
        {
            Dispose();
            try { action(); }
            finally { _app = ServiceStandIn.Host.Start(StandInAddress.Url, State); }
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
            _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<StandInFixture> { }

    /// <summary>Each test starts from a reset stand-in, with workers holding settings in memory.</summary>
    [Collection("service")]
    public abstract class ServiceTest
    {
        protected ServiceTest(StandInFixture fixture)
        {
            Fixture = fixture;
            State = fixture.State;
            State.Reset();
        }

        protected StandInFixture Fixture { get; }
        protected StandInState State { get; }

        protected static PrinetorWorker Worker(out MemorySettingsWorker settings)
        {
            settings = new MemorySettingsWorker();
            return new PrinetorWorker(settings);
        }

        protected static PrinetorWorker SignedIn(out MemorySettingsWorker settings, string email = "ann@corp.example.com")
        {
            var worker = Worker(out settings);
            worker.Authenticate(email);
            return worker;
        }

        /// <summary>A user signs in and asks for a code, and a second worker signs the device in with it.</summary>
        protected PrinetorWorker Device(out PrinetorWorker user, out MemorySettingsWorker userSettings)
        {
            user = SignedIn(out userSettings);
            var device = Worker(out _);
            device.AuthenticateDevice(user.RegisterDevice(userSettings.Settings.ServiceToken.AccessJwt));
            return device;
        }
    }

    public sealed class MemorySettings : ISettings
    {
        public ServiceToken ServiceToken { get; set; }
        public string UserEmailAddress { get; set; }
        public string LdapQuery { get; set; }
        public string AdServer { get; set; }
        public string BaseDn { get; set; }
        public string PublicKey { get; set; } = Tokens.PublicKeyXml;
        public bool SaveAuditResultFiles { get; set; }
    }

    public sealed class MemorySettingsWorker : ISettingsWorker
    {
        public ISettings Settings { get; } = new MemorySettings();
        public int Saves { get; private set; }
        public byte[] AdSyncPoint { get; set; }
        public string AppFileStore => System.IO.Path.GetTempPath();

        public void LoadSettings() { }
        public void SaveSettings() => Saves++;
        public void SaveFile(string filename, string content) { }
    }
}
