/*
 * Operating system and CPU architecture choices for the Platform of a validation request. Through
 * the Json helpers they are written as names.
 */
namespace Link.Licensing.Model.Models
{
    public enum OsPlatform
    {
        Windows_x32 = 0,
        Windows_x64,
        Windows_ARM32,
        Windows_ARM64,
        Linux_x32,
        Linux_x64,
        Linux_ARM32,
        Linux_ARM64,
        macOS_x32,
        macOS_x64,
        macOS_ARM32,
        macOS_ARM64,
        Android,
        iOS,
    }
}
