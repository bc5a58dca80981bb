using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Prinetor.Windows.Shared
{
    /// <summary>
    /// The one logger shared by every worker. It logs nowhere until SetupBasicLoggerConfig is
    /// called.
    /// </summary>
    public static class Log
    {
        public static readonly ILog Logger = LogManager.GetLogger(typeof(Log));

        /// <summary>
        /// Sends the log to the console (and the debugger); debug turns on Debug messages,
        /// otherwise only Info and above are written.
        /// </summary>
        public static void SetupBasicLoggerConfig(bool debug)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Log).Assembly);
            var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
            layout.ActivateOptions();

            var console = new ConsoleAppender { Layout = layout };
            console.ActivateOptions();
            var trace = new TraceAppender { Layout = layout };
            trace.ActivateOptions();

            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(console);
            hierarchy.Root.AddAppender(trace);
            hierarchy.Root.Level = debug ? Level.Debug : Level.Info;
            hierarchy.Configured = true;
        }
    }
}
