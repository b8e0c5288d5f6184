/*
 * Physical-link contract: an implementation reports its PhyType, opens and closes its link, sends
 * frames, and raises FrameReceived with a buffer and length.
 */
namespace Comms
{
    public enum PhyType
    {
        SERIAL = 0,
        USB = 1,
        NETWORK = 2
    }

    public delegate void FrameReceivedDelegate(byte[] frame, int length);

    public interface IphyInterface
    {
        PhyType type { get; set; }
        bool Open();
        void Close();
        void SendFrame(byte[] frame, int length);
        event FrameReceivedDelegate FrameReceived;
    }
}
