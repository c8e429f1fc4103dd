/*
 * ValidationException subtype for a license secret that does not match the server secret.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class TamperedLicenseException : ValidationException
    {
        public TamperedLicenseException() : base("The license secret does not match the server secret. This could mean that the license has been tampered with.")
        { }
    }
}
