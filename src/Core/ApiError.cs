using System.Collections.Generic;

namespace Arch.Core
{
  // A recoverable API refusal carrying the server's error code, HTTP status, reason,
  // message and any extra details.
  public sealed class ApiError : System.Exception
  {
    /// <summary>
    /// The code doubles as the exception message. Details is never null; a missing dictionary
    /// becomes an empty one.
    /// </summary>
    public ApiError(string code, int status = 0, string reason = null, string message = null, Dictionary<string, object> details = null)
      : base(code)
    {
      Code = code;
      Status = status;
      Reason = reason;
      ServerMessage = message;
      Details = details ?? new Dictionary<string, object>();
    }

    public string Code { get; private set; }
    public int Status { get; private set; }
    public string Reason { get; private set; }
    public string ServerMessage { get; private set; }
    /// <summary>
    /// The only property settable after construction; it stays 0 unless assigned.
    /// </summary>
    public int RetryAfter { get; set; }
    public Dictionary<string, object> Details { get; private set; }
  }
}
