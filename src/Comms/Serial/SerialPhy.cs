using System;
using System.IO.Ports;
using Comms.Framing;

namespace Comms.Serial
{
    /// <summary>
    /// A serial port link: frames what SendFrame sends and raises FrameReceived once per frame
    /// that arrives, however the bytes are split over reads.
    /// </summary>
    public class SerialPhy : IphyInterface
    {
        private readonly SerialPort port;
        private readonly IframingProtocol framing;

        public PhyType type { get; set; } = PhyType.SERIAL;
        public event FrameReceivedDelegate FrameReceived;

        public SerialPhy(string portName, int baudrate, IframingProtocol framing)
        {
            port = new SerialPort(portName, baudrate);
            this.framing = framing;
            port.DataReceived += DataReceived;
        }

        public bool Open()
        {
            try
            {
                port.Open();
                return true;
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        public void Close()
        {
            port.Close();
        }

        public void SendFrame(byte[] frame, int length)
        {
            Frame framed = framing.BuildFrame(frame, length);
            port.Write(framed.data, 0, framed.length);
        }

        private void DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[port.BytesToRead];
            int length = port.Read(data, 0, data.Length);
            int offset = 0;
            while (offset < length)
            {
                Frame frame = framing.GetFrame(data, ref offset, length);
                if (frame.length > 0 && FrameReceived != null)
                    FrameReceived(frame.data, frame.length);
            }
        }
    }
}
