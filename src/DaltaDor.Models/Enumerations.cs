/*
 * Platform and processor architecture values that a download request carries.
 */
namespace DaltaDor.Models.Enumerations
{
    public enum PlatformType
    {
        Desktop,
    }

    public enum Architecture
    {
        X86,
        X64,
        Ia64,
        Arm64,
    }
}
