// Stand-in for the hardware, not its firmware: answers the commands of the ISA500, ISM3D, ISS360
// and test jig device classes with the layouts they decode, over UDP on 127.0.0.1 or a serial
// port, so the library can run where no device is.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using Comms;
using Comms.Framing;
using Comms.Packet;
using Comms.Serial;
using GARVOTOR.Devices;

namespace StandIn
{
    public class DeviceStandIn
    {
        public readonly DevicePid pid;
        public readonly int serialNumber;
        public int config;
        public int firmwareVersion = 0x0102;
        /// <summary>The last payload of each command that reached the device.</summary>
        public readonly ConcurrentDictionary<int, byte[]> received = new ConcurrentDictionary<int, byte[]>();
        /// <summary>Commands left unanswered, as by a device whose reply is lost.</summary>
        public readonly HashSet<int> unanswered = new HashSet<int>();
        public bool echo;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly byte[] biases = new byte[36];
        private byte[] settings;
        private byte[] setup;
        private int angle;

        public uint address
        {
            get { return ((uint)pid << 16) | (uint)serialNumber; }
        }

        public DeviceStandIn(DevicePid pid, int serialNumber = 1)
        {
            this.pid = pid;
            this.serialNumber = serialNumber;
            config = pid == DevicePid.TestJig ? 0 : 0x02;
            int i = 0;
            switch (pid)
            {
                case DevicePid.ISA500:
                    // As SetSettings packs them: serial, acoustic, then the ids of the output strings.
                    settings = new byte[125];
                    CommsMgr.Pack32BitValue(9600, settings, ref i);
                    settings[5] = 8;
                    settings[6] = 1;
                    i = 8;
                    CommsMgr.PackFloat(1482f, settings, ref i);
                    CommsMgr.PackFloat(0.7f, settings, ref i);
                    CommsMgr.PackFloat(120f, settings, ref i);
                    i += 4;
                    CommsMgr.Pack32BitValue(500000, settings, ref i);
                    CommsMgr.Pack16BitValue(200, settings, ref i);
                    settings[i] = 80;
                    settings[106] = 1;
                    settings[107] = 1;
                    break;
                case DevicePid.ISM3D:
                    settings = new byte[52];
                    CommsMgr.Pack32BitValue(9600, settings, ref i);
                    settings[5] = 8;
                    settings[6] = 1;
                    settings[25] = 0x08;
                    i = 26;
                    CommsMgr.Pack32BitValue(1000, settings, ref i);
                    CommsMgr.PackString("#o\r", 20, settings, ref i);
                    settings[51] = 1;
                    break;
                case DevicePid.ISS360:
                    settings = new byte[52];
                    CommsMgr.Pack32BitValue(115200, settings, ref i);
                    settings[13] = 0x01;
                    // running, max time, min time, frequencies, pulse, amplitude, direction, step
                    // size, sector start and size, flyback, max, min, points, data type
                    setup = new byte[47];
                    setup[0] = 1;
                    i = 1;
                    CommsMgr.PackFloat(0.1f, setup, ref i);
                    i = 9;
                    CommsMgr.Pack32BitValue(700000, setup, ref i);
                    CommsMgr.Pack32BitValue(700000, setup, ref i);
                    CommsMgr.Pack16BitValue(50, setup, ref i);
                    setup[i++] = 100;
                    i++;
                    CommsMgr.Pack32BitValue(32, setup, ref i);
                    i += 4;
                    CommsMgr.Pack32BitValue(12800, setup, ref i);
                    i++;
                    CommsMgr.Pack16BitValue(255, setup, ref i);
                    i += 2;
                    CommsMgr.Pack16BitValue(500, setup, ref i);
                    break;
                default:
                    // baud rate, serial mode, analogue mode, power, trigger
                    settings = new byte[8];
                    CommsMgr.Pack32BitValue(9600, settings, ref i);
                    break;
            }
            settings = SettingsReply(settings);
        }

        /// <summary>
        /// The get layout from the set one: the ISA500 adds the count of each output string list
        /// after its id, the ISM3D the count of its one list; the ISS360 reply is 53 bytes.
        /// </summary>
        private byte[] SettingsReply(byte[] set)
        {
            List<byte> reply = new List<byte>(set);
            if (pid == DevicePid.ISA500)
            {
                reply.Insert(107, 21);
                reply.Insert(109, 4);
            }
            else if (pid == DevicePid.ISM3D)
                reply.Add(9);
            else if (pid == DevicePid.ISS360)
                reply.Add(0);
            return reply.ToArray();
        }

        public int StartUdp(int port)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            CobsFraming framing = new CobsFraming();
            new Thread(() =>
            {
                IPEndPoint from = null;
                while (true)
                {
                    byte[] data;
                    try
                    {
                        data = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    int offset = 0;
                    while (offset < data.Length)
                    {
                        Frame frame = framing.GetFrame(data, ref offset, data.Length);
                        byte[] reply = Handle(frame.data, frame.length);
                        if (reply == null)
                            continue;
                        Frame framed = framing.BuildFrame(reply, reply.Length);
                        udp.Send(framed.data, framed.length, from);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        public IphyInterface StartSerial(string portName)
        {
            SerialPhy phy = new SerialPhy(portName, 115200, new CobsFraming());
            phy.FrameReceived += (frame, length) =>
            {
                byte[] reply = Handle(frame, length);
                if (reply != null)
                    phy.SendFrame(reply, reply.Length);
            };
            if (!phy.Open())
                throw new IOException("Cannot open " + portName);
            return phy;
        }

        /// <summary>
        /// The reply packet to a request packet for this device, addressed to its sender; null
        /// when there is none.
        /// </summary>
        private byte[] Handle(byte[] frame, int length)
        {
            PacketV1 request = new PacketV1();
            uint dst = request.Deserialise(frame, length) ? request.header.dstAddress : 0;
            if (((dst >> 16) != 0xFFFF && (dst >> 16) != (uint)pid) ||
                ((dst & 0xFFFF) != 0xFFFF && (dst & 0xFFFF) != serialNumber))
                return null;
            byte[] payload;
            lock (received)
            {
                received[request.header.command] = request.payload;
                if (unanswered.Contains(request.header.command))
                    return null;
                payload = Answer(request.header.command, request.payload, (float)clock.Elapsed.TotalSeconds);
            }
            if (echo)
                Console.WriteLine("{0} <- command {1}, {2} bytes; reply {3} bytes", pid, request.header.command, request.payload.Length, payload.Length);
            byte[] reply = null;
            int replyLength = new PacketV1(request.header.srcAddress, address, request.header.command, payload).Serialise(ref reply, 0);
            Array.Resize(ref reply, replyLength);
            return reply;
        }

        private byte[] Answer(int command, byte[] payload, float t)
        {
            if (command == (int)CommonCommand.getDescriptor)
            {
                byte[] descriptor = Descriptor(pid, serialNumber, config, firmwareVersion);
                Array.Resize(ref descriptor, 15);   // mode byte 0: the application runs
                return descriptor;
            }
            if (pid == DevicePid.TestJig)
                return JigAnswer(command, payload, t);
            switch (command)
            {
                case 10:
                    return Status(t);
                case 11:
                    // gyro, accelerometer and magnetometer
                    return Floats(0.1f * MathF.Sin(t), 0.2f, -0.1f, 0.01f * MathF.Cos(t), 0.02f, 9.81f, 20f + MathF.Sin(t), 5f, -40f);
                case 12:
                    return settings;
                case 13:
                    settings = SettingsReply(payload);
                    break;
                case 14:
                    return biases;
                case 15:
                case 16:
                case 17:
                    Buffer.BlockCopy(payload, 0, biases, (command - 15) * 12, 12);
                    break;
            }
            if (pid == DevicePid.ISA500 && command == 21)
            {
                float tof = EchoTof(t);
                List<byte> echoes = new List<byte> { 2 };
                echoes.AddRange(Floats(tof, 0.9f, 120f, 2 * tof, 0.6f, 40f));
                return echoes.ToArray();
            }
            if (pid == DevicePid.ISA500 && command == 22)
                return Waveform(payload);
            if (pid == DevicePid.ISS360)
            {
                switch (command)
                {
                    case 20:
                        return setup;
                    case 21:
                        setup = payload;
                        break;
                    case 23:
                        return SonarLine(t);
                    case 24:
                    case 25:
                    case 26:
                        return BufferChunk(command, payload);
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// sn, part number, pid, config, firmware part number and firmware version: 14 bytes.
        /// </summary>
        private static byte[] Descriptor(DevicePid pid, int serialNumber, int config, int firmwareVersion)
        {
            byte[] data = new byte[14];
            int i = 0;
            CommsMgr.Pack16BitValue(serialNumber, data, ref i);
            CommsMgr.Pack16BitValue(1000, data, ref i);
            CommsMgr.Pack16BitValue((int)pid, data, ref i);
            CommsMgr.Pack32BitValue(config, data, ref i);
            CommsMgr.Pack16BitValue(2000, data, ref i);
            CommsMgr.Pack16BitValue(firmwareVersion, data, ref i);
            return data;
        }

        private static byte[] Floats(params float[] values)
        {
            byte[] data = new byte[values.Length * 4];
            int i = 0;
            foreach (float value in values)
                CommsMgr.PackFloat(value, data, ref i);
            return data;
        }

        /// <summary>
        /// The path to and from a bottom 10 m away, give or take a metre as time goes on.
        /// </summary>
        private static float EchoPath(float t)
        {
            return 2 * (10f + MathF.Sin(t));
        }

        /// <summary>
        /// Time of flight of that path at the speed of sound in the settings.
        /// </summary>
        private float EchoTof(float t)
        {
            int i = 8;
            return EchoPath(t) / CommsMgr.GetfloatValue(settings, ref i);
        }

        private byte[] Status(float t)
        {
            float heading = (t * 10) % 360, pitch = 5 * MathF.Sin(t), roll = 3 * MathF.Cos(t);
            Quaternion q = Quaternion.CreateFromYawPitchRoll(heading * MathF.PI / 180, pitch * MathF.PI / 180, roll * MathF.PI / 180);
            byte[] orientation = Floats(pitch, roll, heading, q.W, q.X, q.Y, q.Z);
            List<byte> status = new List<byte>();
            if (pid == DevicePid.ISA500)
            {
                // echo flags and count; time of flight, distance, correlation, energy, temperature,
                // 12 V; trigger and USB flags
                status.AddRange(new byte[] { 0x03, 1 });
                status.AddRange(Floats(EchoTof(t), EchoPath(t), 0.9f, 120f, 12f + 0.5f * MathF.Sin(t / 10), 12.1f));
                status.Add(0x00);
            }
            status.AddRange(orientation);
            if (pid == DevicePid.ISS360)
                status.AddRange(new byte[] { (byte)(t * 10), 0 });
            return status.ToArray();
        }

        /// <summary>
        /// 500 samples of an echo, from the requested sample on in batches of 100 after a 32-bit
        /// start index; no samples past the end.
        /// </summary>
        private static byte[] Waveform(byte[] request)
        {
            int i = 0;
            int start = CommsMgr.Get16BitValue(request, ref i);
            int count = Math.Max(0, Math.Min(100, 500 - start));
            byte[] data = new byte[4 + count * 2];
            i = 0;
            CommsMgr.Pack32BitValue(start, data, ref i);
            for (int n = start; n < start + count; n++)
                CommsMgr.Pack16BitValue((short)(1000 * MathF.Sin(n / 5f) * MathF.Exp(-n / 200f)), data, ref i);
            return data;
        }

        /// <summary>
        /// A line at the next angle by the setup's step size: 16-bit angle (0x4000 marks 16-bit
        /// samples, as the setup's data type asks), 16-bit time, then the setup's points.
        /// </summary>
        private byte[] SonarLine(float t)
        {
            int i = 21;
            angle = (angle + CommsMgr.Get32BitValue(setup, ref i)) & 0x3FFF;
            i = 38;
            int points = CommsMgr.Get16BitValue(setup, ref i);
            bool wide = setup[40] == 1;
            byte[] data = new byte[4 + points * (wide ? 2 : 1)];
            i = 0;
            CommsMgr.Pack16BitValue(angle | (wide ? 0x4000 : 0), data, ref i);
            CommsMgr.Pack16BitValue((int)(t * 1000), data, ref i);
            for (int n = 0; n < points; n++)
            {
                int sample = (n + angle) & 0xFF;
                if (wide)
                    CommsMgr.Pack16BitValue(sample * 257, data, ref i);
                else
                    data[i++] = (byte)sample;
            }
            return data;
        }

        /// <summary>
        /// Up to 400 bytes of the ADC (1000 16-bit samples), cross-correlation or energy buffer
        /// (200 floats each) from the requested byte offset; none past the end.
        /// </summary>
        private static byte[] BufferChunk(int command, byte[] request)
        {
            byte[] buffer = new byte[command == 24 ? 2000 : 800];
            int i = 0;
            for (int n = 0; i < buffer.Length; n++)
            {
                if (command == 24)
                    CommsMgr.Pack16BitValue((short)(2000 * MathF.Sin(n / 8f)), buffer, ref i);
                else
                    CommsMgr.PackFloat(command == 25 ? MathF.Cos(n / 20f) : n * 0.5f, buffer, ref i);
            }
            i = 0;
            int offset = CommsMgr.Get32BitValue(request, ref i);
            byte[] chunk = new byte[Math.Max(0, Math.Min(400, buffer.Length - offset))];
            Array.Copy(buffer, Math.Min(offset, buffer.Length), chunk, 0, chunk.Length);
            return chunk;
        }

        /// <summary>
        /// Test jig: status (button, temperature, analogue value), settings, the set commands that
        /// change them, and the descriptor of the ISA500 on the jig.
        /// </summary>
        private byte[] JigAnswer(int command, byte[] payload, float t)
        {
            switch (command)
            {
                case 10:
                    // With power on, the analogue input reads a voltage or a current in mA.
                    float analogue = settings[6] == 0 ? 0 : settings[5] == 0 ? 2.5f + MathF.Sin(t) : 12f + MathF.Sin(t);
                    List<byte> status = new List<byte> { (byte)((int)t % 2) };
                    status.AddRange(Floats(21f + MathF.Sin(t / 10), analogue));
                    return status.ToArray();
                case 11:
                    return settings;
                case 12:
                    settings[4] = payload[0];
                    Buffer.BlockCopy(payload, 1, settings, 0, 4);
                    break;
                case 13:
                    settings[6] = payload[0];
                    break;
                case 14:
                    settings[7] = payload[0];
                    break;
                case 15:
                    settings[5] = payload[0];
                    break;
                case 16:
                    return Descriptor(DevicePid.ISA500, 42, 0x02, firmwareVersion);
            }
            return new byte[0];
        }

        public static void Main(string[] args)
        {
            DevicePid pid;
            if (args.Length < 2 || !Enum.TryParse(args[0], true, out pid))
            {
                Console.WriteLine("usage: StandIn ISA500|ISM3D|ISS360|TestJig <UDP port on 127.0.0.1 | serial port name>");
                return;
            }
            DeviceStandIn standIn = new DeviceStandIn(pid) { echo = true };
            int port;
            if (int.TryParse(args[1], out port))
                Console.WriteLine("{0} stand-in on UDP 127.0.0.1:{1}", pid, standIn.StartUdp(port));
            else
            {
                standIn.StartSerial(args[1]);
                Console.WriteLine("{0} stand-in on serial port {1}", pid, args[1]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
