/*
 * License state. Validate accepts only Enabled; the value 0 is Disabled.
 */
namespace Link.Licensing.Model.Models
{
    public enum LicenseStatus
    {
        Disabled = 0,
        Enabled = 1,
    }
}
