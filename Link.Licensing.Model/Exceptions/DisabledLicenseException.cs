/*
 * ValidationException subtype with a fixed message for a disabled license.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class DisabledLicenseException : ValidationException
    {
        public DisabledLicenseException() : base("The license is disabled.")
        { }
    }
}
