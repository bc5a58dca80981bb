/*
 * ApplicationException subtype named for HubSpot errors, built from a message alone or a message
 * plus a wrapped cause.
 */
using System;

namespace Prinetor.Windows.Analyzer.Workers
{
    public class HubSpotException : ApplicationException
    {
        public HubSpotException(String message, Exception innerException)
            : base(message, innerException) { }

        public HubSpotException(String message)
            : base(message) { }

    }
}
