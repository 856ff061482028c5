/*
 * Signals a 405 answer, which the OTP seed fallback to GET reacts to.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpNotAllowedException : Exception
    {
        public HttpNotAllowedException(string message) : base(message)
        {
        }
    }
}
