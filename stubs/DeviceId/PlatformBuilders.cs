/*
 * STAND-IN for the DeviceId.Windows, DeviceId.Linux and DeviceId.Mac packages, which the package
 * registry here does not serve. Only the members HardwareId calls are written; each reads the real
 * value from this machine and hands it to the served DeviceId core package as a component.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DeviceId
{
    public static class PlatformDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> configure)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) configure(new WindowsDeviceIdBuilder(builder));
            return builder;
        }

        public static DeviceIdBuilder OnLinux(this DeviceIdBuilder builder, Action<LinuxDeviceIdBuilder> configure)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) configure(new LinuxDeviceIdBuilder(builder));
            return builder;
        }

        public static DeviceIdBuilder OnMac(this DeviceIdBuilder builder, Action<MacDeviceIdBuilder> configure)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) configure(new MacDeviceIdBuilder(builder));
            return builder;
        }
    }

    /// <summary>A component whose value is read when the id is built; a failed read gives "".</summary>
    internal sealed class ReadComponent : IDeviceIdComponent
    {
        private readonly Func<string> _read;
        internal ReadComponent(Func<string> read) { _read = read; }

        public string GetValue()
        {
            try { return (_read() ?? "").Trim(); } catch (Exception) { return ""; }
        }

        internal static string File(params string[] paths)
        {
            string path = paths.FirstOrDefault(System.IO.File.Exists);
            return path == null ? "" : System.IO.File.ReadAllText(path);
        }

        internal static string Command(string file, string arguments, string pattern)
        {
            var info = new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
            using var process = Process.Start(info)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Regex.Match(output, pattern).Groups[1].Value;
        }
    }

    public sealed class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _builder;
        internal WindowsDeviceIdBuilder(DeviceIdBuilder builder) { _builder = builder; }

        public WindowsDeviceIdBuilder AddWindowsDeviceId() => Add("WindowsDeviceId", @"SOFTWARE\Microsoft\SQMClient", "MachineId");
        public WindowsDeviceIdBuilder AddMachineGuid() => Add("MachineGuid", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");

        private WindowsDeviceIdBuilder Add(string name, string key, string value)
        {
            _builder.AddComponent(name, new ReadComponent(() =>
                Convert.ToString(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, value, ""))));
            return this;
        }
    }

    public sealed class LinuxDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _builder;
        internal LinuxDeviceIdBuilder(DeviceIdBuilder builder) { _builder = builder; }

        /// <summary>Only the lines that name the processor, not the ones that change while it runs.</summary>
        public LinuxDeviceIdBuilder AddCpuInfo()
        {
            _builder.AddComponent("CPUInfo", new ReadComponent(() => string.Join("\n",
                ReadComponent.File("/proc/cpuinfo").Split('\n')
                    .Where(line => line.StartsWith("vendor_id") || line.StartsWith("model name")).Distinct())));
            return this;
        }

        public LinuxDeviceIdBuilder AddMotherboardSerialNumber()
        {
            _builder.AddComponent("MotherboardSerialNumber", new ReadComponent(() => ReadComponent.File("/sys/class/dmi/id/board_serial")));
            return this;
        }

        public LinuxDeviceIdBuilder AddMachineId()
        {
            _builder.AddComponent("MachineID", new ReadComponent(() => ReadComponent.File("/var/lib/dbus/machine-id", "/etc/machine-id")));
            return this;
        }
    }

    public sealed class MacDeviceIdBuilder
    {
        private readonly DeviceIdBuilder _builder;
        internal MacDeviceIdBuilder(DeviceIdBuilder builder) { _builder = builder; }

        public MacDeviceIdBuilder AddPlatformSerialNumber()
        {
            _builder.AddComponent("IOPlatformSerialNumber", new ReadComponent(() =>
                ReadComponent.Command("ioreg", "-l", "\"IOPlatformSerialNumber\" = \"([^\"]*)\"")));
            return this;
        }

        public MacDeviceIdBuilder AddSystemDriveSerialNumber()
        {
            _builder.AddComponent("SystemDriveSerialNumber", new ReadComponent(() =>
                ReadComponent.Command("system_profiler", "SPSerialATADataType", "Serial Number: (\\S+)")));
            return this;
        }
    }
}
