/*
 * Signals a 406 answer; Body keeps the response text so a caller can parse the error.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpNotAcceptableException : Exception
    {
        public HttpNotAcceptableException(string message) : base(message)
        {
        }

        public string Body { get; set; }
    }
}
