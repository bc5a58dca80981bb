/*
 * Empty worker class with only a parameterless constructor.
 */
namespace Prinetor.Windows.Analyzer.Workers
{
    class LoggingWorker
    {
        public LoggingWorker()
        {

        }
    }
}
