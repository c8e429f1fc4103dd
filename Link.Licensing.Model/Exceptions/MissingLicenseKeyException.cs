/*
 * ValidationException subtype for a missing license key file.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class MissingLicenseKeyException : ValidationException
    {
        public MissingLicenseKeyException() : base("Missing key file.")
        {
        }
    }
}
