/*
 * Defines framing: an implementation reports its FramingType, extracts frames from a byte stream
 * at a moving offset, and builds frames from bytes.
 */
namespace Comms.Framing
{
    public enum FramingType
    {
        NONE = 0,
        COBS = 1,
        NMEA = 2
    }

    public struct Frame
    {
        public byte[] data;
        public int length;
    }

    public interface IframingProtocol
    {
        FramingType framingType { get; }
        Frame GetFrame(byte[] data, ref int offset, int length);
        Frame BuildFrame(byte[] bytes, int length);
    }

}
