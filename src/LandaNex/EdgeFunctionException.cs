/*
 * Exception that keeps the HTTP status and a context label, so callers can choose a message from
 * both values.
 */
namespace LandaNex;

internal sealed class EdgeFunctionException : Exception
{
    internal int StatusCode { get; }
    internal string Context { get; }

    internal EdgeFunctionException(string context, int statusCode, string message)
        : base($"{context} failed (HTTP {statusCode}): {message}")
    {
        Context = context;
        StatusCode = statusCode;
    }
}
