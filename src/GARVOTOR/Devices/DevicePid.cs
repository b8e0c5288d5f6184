/*
 * Numeric product identifiers for the device kinds, with Unknown as a separate value.
 */
namespace GARVOTOR.Devices
{
    public enum DevicePid
    {
        Unknown = 0xffff,
        PC = 0x0001,
        ISA500 = 0x4da,
        ISM3D = 0x5a4,
        ISD4000 = 0x513,
        ISS360 = 0x67c,
        TestJig = 0x50b,
    }    
}
