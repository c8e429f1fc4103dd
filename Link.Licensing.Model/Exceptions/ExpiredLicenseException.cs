/*
 * ValidationException subtype with a fixed message for an expired license.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class ExpiredLicenseException : ValidationException
    {
        public ExpiredLicenseException() : base("The license has expired.")
        { }
    }
}
