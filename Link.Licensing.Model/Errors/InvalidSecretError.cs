/*
 * FluentResults error that LicenseInfo.Validate returns when the secret recomputed from reported
 * values differs from the stored Secret.
 */
using System.Collections.Generic;

using FluentResults;

namespace Link.Licensing.Model.Errors
{
    public sealed class InvalidSecretError : IError
    {
        public List<IError> Reasons => new List<IError>();

        public string Message => "Invalid secret.";

        public Dictionary<string, object> Metadata => new Dictionary<string, object>();

        public InvalidSecretError() { }
    }
}
