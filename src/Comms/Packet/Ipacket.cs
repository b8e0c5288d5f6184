/*
 * Packet contract: serialise into a frame buffer, deserialise from received bytes.
 */
namespace Comms.Packet {
    public interface Ipacket
    {
        int Serialise(ref byte[] frame, int maxLength);
        bool Deserialise(byte[] frame, int length);
    }

}
