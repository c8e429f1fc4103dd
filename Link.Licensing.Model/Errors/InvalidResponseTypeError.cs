/*
 * FluentResults error with a fixed message for a response that could not be converted. The
 * reference type T makes each target type a distinct error class.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class InvalidResponseTypeError<T> : IError where T : class
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "Cannot convert response to class T.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public InvalidResponseTypeError() { }
    }
}
