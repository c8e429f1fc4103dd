/*
 * One recorder of an EZCloud account as EzCloudClient reads it from the device list.
 */
namespace ValvoTix
{
    /// <summary>Dispositivo NVR registrado en la cuenta EZCloud.</summary>
    internal sealed class EzCloudDevice
    {
        internal string Address { get; set; }
        internal string Name { get; set; }
        internal string Serial { get; set; }
        internal string Model { get; set; }
        internal int Type { get; set; }
        internal bool Online { get; set; }
        internal int Channels { get; set; }
    }
}
