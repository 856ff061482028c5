/*
 * Signals a 404 answer, such as an unknown provider or route.
 */
using System;

namespace Shared.Http.Exceptions
{
    public class HttpNotFoundException : Exception
    {
        public HttpNotFoundException(string message) : base(message)
        {
        }
    }
}
