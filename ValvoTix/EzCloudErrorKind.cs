/*
 * Declares the kinds an account request failure is sorted into; NoCredentials, being first and
 * zero, is the default value.
 */
namespace ValvoTix
{
    /// <summary>How an account-level request failed.</summary>
    internal enum EzCloudErrorKind
    {
        NoCredentials,
        BadCredentials,
        Network,
        InvalidResponse,
    }
}
