using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Comms.Framing;

namespace Comms.Network
{
    /// <summary>
    /// A UDP link to the host and port the caller gives: frames what SendFrame sends and raises
    /// FrameReceived once per frame in each datagram that comes back.
    /// </summary>
    public class NetworkPhy : IphyInterface
    {
        private readonly string host;
        private readonly int port;
        private readonly IframingProtocol framing;
        private UdpClient udp;

        public PhyType type { get; set; } = PhyType.NETWORK;
        public event FrameReceivedDelegate FrameReceived;

        public NetworkPhy(string host, int port, IframingProtocol framing)
        {
            this.host = host;
            this.port = port;
            this.framing = framing;
        }

        public bool Open()
        {
            try
            {
                udp = new UdpClient();
                udp.Connect(host, port);
            }
            catch (SocketException)
            {
                return false;
            }
            new Thread(Receive) { IsBackground = true }.Start(udp);
            return true;
        }

        public void Close()
        {
            if (udp != null)
                udp.Close();
        }

        public void SendFrame(byte[] frame, int length)
        {
            Frame framed = framing.BuildFrame(frame, length);
            udp.Send(framed.data, framed.length);
        }

        private void Receive(object state)
        {
            UdpClient client = (UdpClient)state;
            IPEndPoint from = null;
            while (true)
            {
                byte[] data;
                try
                {
                    data = client.Receive(ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused ||
                                                e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Nothing listened at the far end when a datagram went out; the link stays up.
                    continue;
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                int offset = 0;
                while (offset < data.Length)
                {
                    Frame frame = framing.GetFrame(data, ref offset, data.Length);
                    if (frame.length > 0 && FrameReceived != null)
                        FrameReceived(frame.data, frame.length);
                }
            }
        }
    }
}
