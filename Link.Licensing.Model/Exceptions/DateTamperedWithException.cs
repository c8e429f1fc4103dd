/*
 * ValidationException subtype for a tampered system clock, with a fixed message.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class DateTamperedWithException : ValidationException
    {
        public DateTamperedWithException() : base("The date and time of the PC was tampered with.")
        { }
    }
}
