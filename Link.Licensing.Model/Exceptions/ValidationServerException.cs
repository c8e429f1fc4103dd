/*
 * ValidationException subtype for a failure while fetching license data from the server.
 */
namespace Link.Licensing.Model.Exceptions
{
    public sealed class ValidationServerException : ValidationException
    {
        public ValidationServerException() : base("There was an error while fetching the license data from the server.")
        { }
    }
}
