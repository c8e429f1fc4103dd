/*
 * FluentResults error that LicenseInfo.Validate returns when Status is anything other than
 * LicenseStatus.Enabled. It carries a fixed message.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class LicenseNotEnabledError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "The license is not enabled.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public LicenseNotEnabledError() { }
    }
}
