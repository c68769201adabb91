/*
 * Exception types for failed API calls, all derived from one base, so a caller can catch every
 * client-side failure with one handler or pick out a single case by its type. Only the type for an
 * unsuccessful answer carries more than a message: the HTTP status and the response body.
 */
using System.Net;

namespace ObreVia.Core.API
{
    public class ApiClientException : Exception
    {
        public ApiClientException(string message) : base(message)
        {
        }
    }

    public class ApiConnectionException : ApiClientException
    {
        public ApiConnectionException(string message) : base(message)
        {
        }
    }

    public class ApiTimeoutException : ApiClientException
    {
        public ApiTimeoutException(string message) : base(message)
        {
        }
    }

    public class ApiValidationException : ApiClientException
    {
        public ApiValidationException(string message) : base(message)
        {
        }
    }

    public class ApiAuthenticationException : ApiClientException
    {
        public ApiAuthenticationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Any other unsuccessful answer; callers read StatusCode to tell a missing endpoint (404).
    /// </summary>
    public class ApiResponseException : ApiClientException
    {
        public HttpStatusCode StatusCode { get; }
        /// <summary>
        /// The response body as raw text, stored exactly as passed, with no parsing.
        /// </summary>
        public string Content { get; }

        public ApiResponseException(string message, HttpStatusCode statusCode, string content) : base(message)
        {
            StatusCode = statusCode;
            Content = content;
        }
    }
}
