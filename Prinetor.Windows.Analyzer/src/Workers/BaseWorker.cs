/*
 * Base class that keeps the settings worker its derived workers get from their constructor.
 */
using Prinetor.Windows.Shared;
using Prinetor.Windows.Shared.Workers.Settings;

namespace Prinetor.Windows.Analyzer.Workers
{
    class BaseWorker
    {
        protected ISettingsWorker SettingsWorker;


        public BaseWorker(ISettingsWorker settingsWorker)
        {
            SettingsWorker = settingsWorker;
        }
    }
}
