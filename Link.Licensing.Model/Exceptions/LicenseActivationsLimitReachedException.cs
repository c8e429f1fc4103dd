/*
 * ValidationException subtype signalling that a license has no activations left.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class LicenseActivationsLimitReachedException : ValidationException
    {
        public LicenseActivationsLimitReachedException() : base("The maximum number of activations for this limit has been reached.")
        { }
    }
}
