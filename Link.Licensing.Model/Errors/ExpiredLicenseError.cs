/*
 * FluentResults error that LicenseInfo.Validate returns once the current UTC time is past a set
 * ExpirationTimestamp. It carries a fixed message.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class ExpiredLicenseError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "License is expired.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public ExpiredLicenseError() { }
    }
}
