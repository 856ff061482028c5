/*
 * Thrown for a 406 answer. It keeps the parsed error body in Error and the original exception as
 * the inner exception. The tests expect the body's Message to reach callers through Error.Message.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class ControllerApiVersionIncompatibleException : Exception
    {
        public ControllerApiVersionIncompatibleException(string message, Exception inner, NotAcceptableRestErrorContract error)
            : base(message, inner)
        {
            Error = error;
        }

        public NotAcceptableRestErrorContract Error { get; }
    }
}
