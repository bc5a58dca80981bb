/*
 * Marks connection-level API failures and keeps the same response details as its base.
 */
using RestSharp;

namespace Prinetor.Windows.Shared.Workers.Prinetor
{
  public class PrinetorWorkerApiConnectionException : PrinetorWorkerApiException
  {
    public PrinetorWorkerApiConnectionException(string message, IRestResponse response) : base(message, response)
    {
    }
  }
}
