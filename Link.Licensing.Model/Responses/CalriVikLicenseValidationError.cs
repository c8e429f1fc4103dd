/*
 * Pair of reason and message strings, both set by the constructor and settable afterwards.
 */
namespace Link.Licensing.Model.Responses
{
    public sealed class CalriVikLicenseValidationError
    {
        public string Reason { get; set; }
        public string Message { get; set; }

        public CalriVikLicenseValidationError(string reason, string message)
        {
            Reason = reason;
            Message = message;
        }
    }
}
