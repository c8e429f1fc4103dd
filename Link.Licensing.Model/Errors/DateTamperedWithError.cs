/*
 * Failure reason that LicenseInfo.Validate returns when the last recorded validation time lies
 * after the current UTC clock.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class DateTamperedWithError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "The local datetime was changed to a previous datetime.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public DateTamperedWithError() { }
    }
}
