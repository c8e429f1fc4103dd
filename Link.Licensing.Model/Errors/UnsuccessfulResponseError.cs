/*
 * FluentResults error whose Message comes from the caller and can be replaced later. This lets one
 * type carry varying text about an unsuccessful response.
 */
using System.Collections.Generic;

using FluentResults;

using Link.Licensing.Model.Responses;

namespace Link.Licensing.Model.Errors
{
    public sealed class UnsuccessfulResponseError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message { get; set; }

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public UnsuccessfulResponseError(string message)
        {
            Message = message;
        }
    }
}
