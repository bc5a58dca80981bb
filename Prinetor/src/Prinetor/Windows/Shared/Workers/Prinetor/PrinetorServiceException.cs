/*
 * An API exception that also carries the service's parsed error. The given request id is set after
 * the base constructor, so it overrides any id taken from response headers.
 */
using RestSharp;
using Prinetor.Windows.Shared.Models;

namespace Prinetor.Windows.Shared.Workers.Prinetor
{
  public class PrinetorServiceException : PrinetorWorkerApiException
  {
    public PrinetorServiceException(string message, IRestResponse response, PrinetorError error, string requestId) : base(message, response)
    {
      PrinetorError = error;
      RequestId = requestId;
    }
    public PrinetorError PrinetorError { get; set; }
  }
}
