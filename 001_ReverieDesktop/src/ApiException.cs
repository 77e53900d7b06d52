using System;

namespace ReverieDesktop;

/// <summary>
/// Exception carrying the HTTP status a Reverie API route should return.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>HTTP status this exception maps to.</summary>
    public int Status { get; }

    /// <summary>
    /// Status defaults to 0 when omitted, which is not a valid HTTP status code.
    /// </summary>
    public ApiException(string message, int status = 0) : base(message) => Status = status;
}
