/*
 * FluentResults error with a fixed message saying a file is missing. It carries no reasons and no
 * metadata.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class FileNotFoundError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "File was not found.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public FileNotFoundError() { }
    }
}
