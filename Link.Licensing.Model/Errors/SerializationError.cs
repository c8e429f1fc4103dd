/*
 * FluentResults error that the Json Serialize extension returns when JsonSerializer throws. It
 * carries a fixed message and no reasons.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class SerializationError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "There was an error while serializing.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public SerializationError() { }
    }
}
