/*
 * ValidationException subtype for a license number that the licensing server did not find.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class InvalidLicenseNumberException : ValidationException
    {
        public InvalidLicenseNumberException() : base("The license with the specified license number could not be found in the licensing server")
        { }
    }
}
