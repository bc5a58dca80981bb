/*
 * An exception that records a REST response's status code, body, transport error and headers. The
 * request id lives in the exception's Data dictionary under the header name, and is filled from
 * that response header when present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestSharp;

namespace Prinetor.Windows.Shared.Workers.Prinetor
{
  public class PrinetorWorkerApiException : ApplicationException
  {

    #region Constants

    public const string RequestIdDataKey = "x-hyper-request-id";

    #endregion

    #region Construction

    public PrinetorWorkerApiException(string message, IRestResponse response) : base(message)
    {
      PopulateResponse(response);
    }

    public PrinetorWorkerApiException(string message, IRestResponse response, Exception innerException) : base(message, innerException)
    {
      PopulateResponse(response);
    }


    /// <summary>
    /// response must be non-null. The status code becomes its integer value, so NotFound becomes
    /// 404.
    /// </summary>
    private void PopulateResponse(IRestResponse response)
    {
      HttpStatusCode = (int)response.StatusCode;
      HttpContent = response.Content;
      ErrorException = response.ErrorException;
      Headers = new Dictionary<string, string>();
      // A repeated header name keeps its last value.
      response.Headers.ToList().ForEach(i => { Headers[i.Name] = i.Value.ToString(); });

      // The header lookup is case-sensitive. Checking Data first keeps an id that is already
      // stored from being replaced.
      if (Headers.ContainsKey(RequestIdDataKey) && !Data.Contains(RequestIdDataKey))
      {
        RequestId = Headers[RequestIdDataKey];
      }

    }

    #endregion

    #region Properties

    public string RequestId
    {
      get
      {
        // A stored value that is not a string makes the cast throw, and the getter then returns an
        // empty string.
        try
        {
          return (string)Data[RequestIdDataKey];
        }
        catch (Exception)
        {
          return string.Empty;
        }
      }
      set { Data[RequestIdDataKey] = value; }
    }

    public Exception ErrorException { get; set; }

    public int HttpStatusCode { get; set; }

    public string HttpContent { get; set; }

    public Dictionary<string, string> Headers { get; set; }

    #endregion

  }
}
