/*
 * ValidationException subtype for a failed online validation once that validation is required.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class OnlineValidationDeadlineReachedException : ValidationException
    {
        public OnlineValidationDeadlineReachedException() : base("License requires online validation but it failed.")
        { }
    }
}
