using System.Collections.Generic;
using System.Threading;
using Comms;
using Comms.Packet;

namespace GARVOTOR.Devices
{
    public enum DeviceMode
    {
        Application = 0,
        Bootloader = 1
    }

    /// <summary>
    /// Commands every device answers, whatever its class.
    /// </summary>
    public enum CommonCommand
    {
        getDescriptor = 2
    }

    /// <summary>
    /// Base of the device classes: sends commands to one device over a link and raises its
    /// replies and timeouts. An address is the pid in the top 16 bits and the serial number in the
    /// low 16; 0xFFFF in either part stands for any.
    /// </summary>
    public class GarvotorDevice
    {
        public delegate void ReplyReceivedDelegate(Ipacket packet);

        public delegate void ReplyTimeOutDelegate(Ipacket packet, int timeout);

        public event ReplyReceivedDelegate ReplyReceived;
        public event ReplyTimeOutDelegate ReplyTimeOut;

        private const uint pcAddress = (uint)DevicePid.PC << 16;

        private class Pending
        {
            public PacketV1 packet;
            public int timeout;
            public Timer timer;
        }

        private readonly List<Pending> pending = new List<Pending>();

        public uint dstAddress { get; private set; }
        public DevicePid pid { get; private set; }
        public int serialNumber { get; private set; }
        public int config { get; private set; }
        public int firmwareVersion { get; private set; }
        public DeviceMode mode { get; private set; }
        public bool connected { get; private set; }
        public IphyInterface link { get; private set; }
        public int stdTimeout { get; set; } = 1000;

        public GarvotorDevice(uint dstAddress)
        {
            this.dstAddress = dstAddress;
            pid = (DevicePid)(dstAddress >> 16);
            serialNumber = (int)(dstAddress & 0xFFFF);
        }

        /// <summary>
        /// Takes over a device already discovered, with its link.
        /// </summary>
        public GarvotorDevice(GarvotorDevice device)
        {
            dstAddress = device.dstAddress;
            pid = device.pid;
            serialNumber = device.serialNumber;
            config = device.config;
            firmwareVersion = device.firmwareVersion;
            mode = device.mode;
            connected = device.connected;
            stdTimeout = device.stdTimeout;
            if (device.link != null)
            {
                device.link.FrameReceived -= device.FrameReceived;
                Attach(device.link);
            }
        }

        public void Attach(IphyInterface link)
        {
            this.link = link;
            link.FrameReceived += FrameReceived;
        }

        public void GetDescriptor()
        {
            SendMsg((int)CommonCommand.getDescriptor, stdTimeout);
        }

        /// <summary>
        /// A timeout above 0 waits that many milliseconds for a reply with the same command, then
        /// raises ReplyTimeOut.
        /// </summary>
        public void SendMsg(int command, int timeout, byte[] payload = null)
        {
            PacketV1 packet = new PacketV1(dstAddress, pcAddress, command, payload);
            byte[] frame = null;
            int length = packet.Serialise(ref frame, 0);
            if (timeout > 0)
            {
                Pending wait = new Pending { packet = packet, timeout = timeout };
                lock (pending)
                {
                    pending.Add(wait);
                    wait.timer = new Timer(TimedOut, wait, timeout, Timeout.Infinite);
                }
            }
            link.SendFrame(frame, length);
        }

        private void TimedOut(object state)
        {
            Pending wait = (Pending)state;
            lock (pending)
            {
                if (!pending.Remove(wait))
                    return;
            }
            connected = false;
            if (ReplyTimeOut != null)
                ReplyTimeOut(wait.packet, wait.timeout);
        }

        private void FrameReceived(byte[] frame, int length)
        {
            PacketV1 packet = new PacketV1();
            if (!packet.Deserialise(frame, length) || !IsFromDevice(packet.header.srcAddress))
                return;
            lock (pending)
            {
                Pending wait = pending.Find(p => p.packet.header.command == packet.header.command);
                if (wait != null)
                {
                    wait.timer.Dispose();
                    pending.Remove(wait);
                }
            }
            connected = true;
            if (packet.header.command == (int)CommonCommand.getDescriptor && !PayloadTooShort(packet, 14))
                ReadDescriptor(packet);
            if (ReplyReceived != null)
                ReplyReceived(packet);
        }

        private bool IsFromDevice(uint address)
        {
            return ((dstAddress >> 16) == 0xFFFF || (dstAddress >> 16) == (address >> 16)) &&
                   ((dstAddress & 0xFFFF) == 0xFFFF || (dstAddress & 0xFFFF) == (address & 0xFFFF));
        }

        /// <summary>
        /// sn, part number, pid, config, firmware part number, firmware version, then a mode byte
        /// (1 = bootloader). The device's own address replaces a broadcast one.
        /// </summary>
        private void ReadDescriptor(PacketV1 packet)
        {
            int index = 0;
            serialNumber = CommsMgr.Get16BitValue(packet.payload, ref index);
            index += 2;
            pid = (DevicePid)CommsMgr.Get16BitValue(packet.payload, ref index);
            config = CommsMgr.Get32BitValue(packet.payload, ref index);
            index += 2;
            firmwareVersion = CommsMgr.Get16BitValue(packet.payload, ref index);
            mode = packet.payload.Length > index && packet.payload[index] == 1 ? DeviceMode.Bootloader : DeviceMode.Application;
            dstAddress = packet.header.srcAddress;
        }

        protected bool PayloadLengthWrong(PacketV1 packet, int length)
        {
            return packet.payload.Length != length;
        }

        protected bool PayloadTooShort(PacketV1 packet, int length)
        {
            return packet.payload.Length < length;
        }

        /// <summary>
        /// Major and minor version from the high and low byte, e.g. 0x0102 gives "1.2".
        /// </summary>
        public string FirmwareVersionToString()
        {
            return (firmwareVersion >> 8) + "." + (firmwareVersion & 0xFF);
        }

        public string AddressToString()
        {
            return serialNumber.ToString();
        }
    }
}
