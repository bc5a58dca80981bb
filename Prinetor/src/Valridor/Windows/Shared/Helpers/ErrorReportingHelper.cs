/*
 * Gathers diagnostic fields for error reports into a dictionary and finds a request id in an
 * exception chain. The dictionary is passed by reference so each add method can create it when
 * null.
 */
using Prinetor.Windows.Shared.Workers.Settings;
using System;
using System.Collections.Generic;

namespace Valridor.Windows.Shared.Helpers
{
    public class ErrorReportingHelper
    {
        public static void AddSettingsData(ISettings settings, ref Dictionary<string, object> data)
        {
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }

            // Null-conditional access makes a missing settings, token or payload store null values
            // instead of throwing.
            string orgId = settings?.ServiceToken?.AccessJwt?.Payload?.Organization;
            List<string> scopes = settings?.ServiceToken?.AccessJwt?.Payload?.Scopes;
            List<string> features = settings?.ServiceToken?.AccessJwt?.Payload?.Features;
            string user = settings?.ServiceToken?.AccessJwt?.Payload?.User;

            // Add throws if a key already exists, so repeating this call on one dictionary fails.
            data.Add("Org ID", orgId);
            data.Add("Scopes", scopes);
            data.Add("Features", features);
            data.Add("User", user);
        }

        public static void AddRequestId(string requestId, ref Dictionary<string, object> data)
        {
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }

            data.Add("Request Id", requestId);
        }

        public static string ExtractFirstRequestId(Exception ex)
        {
            // Recursion returns the outermost PrinetorWorkerApiException's id in the
            // inner-exception chain; with none, or a null ex, it returns an empty string.
            if (ex is Prinetor.Windows.Shared.Workers.Prinetor.PrinetorWorkerApiException prinetorEx)
            {
                return prinetorEx.RequestId;
            }
            else if (ex?.InnerException != null)
            {
                return ExtractFirstRequestId(ex.InnerException);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
