using System.Runtime.InteropServices;
using Link.Licensing.Model.Models;

namespace Link.Licensing.Infrastructure.Platform;

/// <summary>
/// Maps the running process to an OsPlatform value from its processor architecture and operating
/// system.
/// </summary>
public class PlatformInfo
{
    /// <summary>
    /// Returns null for any architecture other than X86, X64, Arm and Arm64, or an operating system
    /// other than Windows, Linux and OSX.
    /// </summary>
    public static OsPlatform? GetPlatformInfo()
    {
        // Uses the process architecture, not the machine's, so a 32-bit process on a 64-bit host
        // reports X86.
        switch (RuntimeInformation.ProcessArchitecture)
        {
            case Architecture.X86:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.WindowsX86;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.LinuxX86;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.MacOsX86;
                break;
            case Architecture.X64:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.WindowsX64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.LinuxX64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.MacOsX64;
                break;
            case Architecture.Arm:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.WindowsArm;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.LinuxArm;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.MacOsArm;
                break;
            case Architecture.Arm64:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.WindowsArm64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.LinuxArm64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.MacOsArm64;
                break;
        }

        return null;
    }
}
