/*
 * FluentResults error that LicenseInfo.Validate returns last: every other check passed, but the
 * current time is past NextValidationTimestamp.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class ValidationRequiredError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "Validation on Fendator Mind is required again.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public ValidationRequiredError() { }
    }
}
