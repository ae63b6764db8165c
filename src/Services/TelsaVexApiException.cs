/*
 * An exception that carries an HTTP status code alongside its message.
 */
using System.Net;

namespace TelsaVex.Client.Services;

public sealed class TelsaVexApiException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
