/*
 * Carries the kind of EZCloud failure with a message ready to show to the user.
 */
using System;

namespace ValvoTix
{
    /// <summary>Error de EZCloud con su tipo y un mensaje para el usuario.</summary>
    internal sealed class EzCloudException : Exception
    {
        internal EzCloudErrorKind Kind { get; private set; }

        internal EzCloudException(EzCloudErrorKind kind, string message)
            : base(message)
        {
            Kind = kind;
        }
    }
}
