/*
 * FluentResults error with a fixed message for a request that could not complete over the network.
 * Its reasons and metadata are always empty.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class NetworkError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "There was a network error and the request could not be completed.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public NetworkError() { }
    }
}
