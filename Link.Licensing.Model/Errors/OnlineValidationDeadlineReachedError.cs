/*
 * FluentResults error that LicenseInfo.Validate returns when the current time is past
 * MaxOnlineValidationTimestamp. This is checked before the secret.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class OnlineValidationDeadlineReachedError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "The online validation deadline was reached.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public OnlineValidationDeadlineReachedError() { }
    }
}
