/*
 * Exception that carries the HTTP status code; when thrown during request handling, the web server
 * uses it as the response status.
 */
using System;
using System.Net;

namespace Melmebex.LibraryHandler
{
    [Serializable]
    internal class WebServerException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }

        public WebServerException()
        {
        }

        public WebServerException(string message, HttpStatusCode statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
