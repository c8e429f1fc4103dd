/*
 * Maps the running process to an OsPlatform value. It first switches on the process architecture,
 * then tests the operating system in the order Windows, Linux, macOS. Because it uses the process
 * architecture rather than the OS architecture, an x64 process running under emulation on Arm64
 * macOS returns macOS_x64. A null result means the pair has no mapping, and callers must handle
 * it.
 */
using System.Runtime.InteropServices;
using Link.Licensing.Model.Models;

namespace Link.Licensing.Infrastructure.Platform;

public class PlatformInfo
{
    public static OsPlatform? GetPlatformInfo()
    {
        switch (RuntimeInformation.ProcessArchitecture)
        {
            // A 32-bit process on 64-bit Windows lands here and gets Windows_x32.
            case Architecture.X86:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.Windows_x32;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.Linux_x32;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.macOS_x32;
                break;
            case Architecture.X64:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.Windows_x64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.Linux_x64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.macOS_x64;
                break;
            case Architecture.Arm:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.Windows_ARM32;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.Linux_ARM32;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.macOS_ARM32;
                break;
            case Architecture.Arm64:
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return OsPlatform.Windows_ARM64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    return OsPlatform.Linux_ARM64;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return OsPlatform.macOS_ARM64;
                break;
        }

        // Reached when a case breaks after all three OS tests fail, for example an X64 process on
        // FreeBSD, or when the architecture is outside the four cases handled.
        return null;
    }
}
