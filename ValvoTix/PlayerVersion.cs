/*
 * Holds the viewer version as a compile-time constant, so referencing assemblies embed its value
 * when compiled.
 */
namespace ValvoTix
{
    /// <summary>
    /// The Fendator Viewer version.
    /// </summary>
    internal static class PlayerVersion
    {
        internal const string Value = "5.0.0";
    }
}
