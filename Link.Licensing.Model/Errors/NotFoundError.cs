/*
 * FluentResults error for a missing resource. Unlike most of these errors its Message is settable,
 * starting from the default text set in the constructor.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class NotFoundError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message { get; set; }

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public NotFoundError()
        {
            Message = "The resource you were asking for was not found.";
        }
    }
}
