/*
 * Sends contact data to a HubSpot forms endpoint as POST form parameters. CaptureContact builds
 * the field set and passes it to Execute. Execute builds a RestSharp client, uses the system proxy
 * only when it actually redirects the host, and sends the request with a ten-second timeout. Any
 * 2xx or 3xx status counts as success. A transport failure, a failing status or any other
 * exception is logged at debug level and rethrown as a HubSpotException.
 */
using Prinetor.Windows.Shared;
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Prinetor.Windows.Shared.Workers.Settings;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;

namespace Prinetor.Windows.Analyzer.Workers
{
    class HubSpotWorker : BaseWorker{


        /// <summary>
        /// Read once when the type is first used; the environment variable overrides the default
        /// forms host.
        /// </summary>
        private static readonly string Host = Environment.GetEnvironmentVariable("HUBSPOT_FORMS_URL") ?? "https://forms.hubspot.com/";

        /// <summary>
        /// The two placeholders take the portal ID and the form GUID, in that order.
        /// </summary>
        private const string ContactFormUrl = "uploads/form/v2/{0}/{1}";

        private const int PortalID = 0;

        private const string FormGUID = "00000000-0000-0000-0000-000000000000";

        public HubSpotWorker(ISettingsWorker settingsWorker) : base(settingsWorker)
        {
        }

        public void CaptureContact(string emailAddress)
        {
            var parameterValues = new Dictionary<string, string>();

            parameterValues.Add("email", emailAddress);
            // Every contact captured here is tagged with this fixed lead source.
            parameterValues.Add("lead_source", "Valridor Analyzer");

            Execute(parameterValues);
        }

        /// <summary>
        /// Collect guest lead in Hubspot for marketing campaign
        /// </summary>
        public void Execute(Dictionary<string, string> parameterValues)
        {
            try
            {
                var requestId = Guid.NewGuid().ToString();
                var client = new RestClient();
                client.BaseUrl = new Uri(Host);

                // GetProxy returns the destination itself when the host bypasses the proxy, so the
                // proxy is attached only when it resolves to a different URI.
                var defaultProxy = WebRequest.DefaultWebProxy;
                if (defaultProxy != null)
                {
                    var proxyUri = defaultProxy.GetProxy(new Uri(Host));

                    if (proxyUri != null && proxyUri.AbsoluteUri != new Uri(Host).AbsoluteUri)
                    {
                        // The current Windows user's credentials are set on the shared default
                        // proxy object itself, not on a copy.
                        defaultProxy.Credentials = CredentialCache.DefaultCredentials;

                        client.Proxy = defaultProxy;
                    }
                }

                var request = new RestRequest();
                request.Resource = string.Format(ContactFormUrl, PortalID, FormGUID);
                request.Method = Method.POST;
                // Timeout in milliseconds, so ten seconds.
                request.Timeout = 10000;

                // With POST, each dictionary entry is sent as a form field in the request body.
                foreach (var item in parameterValues)
                {
                    request.AddParameter(item.Key, item.Value);
                }

                var response = client.Execute(request);

                // Any status other than Completed means no HTTP response arrived, for example
                // after a timeout or a network error. The exception thrown here is caught below
                // and wrapped again.
                if (response.ResponseStatus != ResponseStatus.Completed)
                {
                    Log.Logger.Debug(string.Format("HubSpot {0} call to {1} failed. Code: {2}, RequestID: {3}, Message: {4}",
                        request.Method,
                        request?.Resource,
                        response.ResponseStatus,
                        requestId,
                        response?.ErrorMessage));

                    throw new Exception(string.Format("HubSpot call failed {0}", response.ResponseStatus.ToString()));
                }

                var responseCode = (int)response.StatusCode;
                // For example, 204 or 302 returns normally, while 404 or 500 falls through to
                // logging and the exception.
                if (responseCode >= 200 && responseCode < 400)
                {
                    return;
                }

                Log.Logger.Debug(string.Format("HubSpot call to {0} {1} failed. Code: {2}, RequestID: {3}, Content: {4}",
                    request.Method,
                    response.ResponseUri,
                    responseCode,
                    requestId,
                    response.Content));

                throw new HubSpotException(string.Format("HubSpot call to {0} {1} failed. Code: {2}",
                    request.Method,
                    response.ResponseUri,
                    responseCode));
            }
            catch (Exception e)
            {
                // This also catches the HubSpotException thrown just above, so that error reaches
                // the caller wrapped in a second HubSpotException with the message prefixed again.
                Log.Logger.Debug(string.Format("Problem in HubSpot call: {0}", e.Message));
                throw new HubSpotException(string.Format("Problem in HubSpot call: {0}", e.Message), e);
            }
        }
    }
}
