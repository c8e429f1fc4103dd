/*
 * Base exception for license validation failures. Each subtype passes its own fixed message.
 */
using System;

namespace Link.Licensing.Model.Exceptions
{
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        { }
    }
}
