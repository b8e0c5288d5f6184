/*
 * Talks to a test jig device: commands go out through SendMsg, and replies arrive via
 * ReplyReceived into TestJigReplyReceived. That handler ignores bootloader mode and any pid other
 * than TestJig. Decoded status, settings and findClient replies update the status, settings and
 * client fields, and NewInfoReceived then reports which one changed. The setter methods write the
 * requested value into settings before sending, so the local copy shows the request whether or not
 * the device accepts it.
 */
using Comms.Packet;
using Comms;

namespace GARVOTOR.Devices
{
    public class TestJigDevice : GarvotorDevice
    {
        public Status status { get; private set; }
        public Settings settings { get; private set; }
        public Client client { get; private set; }

        public AutoPoller statusPoller;

        public class Status
        {
            public bool button;
            public float temperature;
            public float analogueValue;
        }


        public TestJigDevice(uint dstAddress = 0x050BFFFF) : base(dstAddress)
        {
            Initialise();            
        }

        public TestJigDevice(GarvotorDevice device) : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Creates the holders, subscribes the reply handler and points statusPoller at the
        /// getStatus command.
        /// </summary>
        void Initialise()
        {
            status = new Status();
            settings = new Settings();
            client = new Client();

            ReplyReceived += TestJigReplyReceived ;

            statusPoller = new AutoPoller(this, (int)Command.getStatus);
        }

        

        void TestJigReplyReceived(Ipacket p)
        {
            if (mode == DeviceMode.Bootloader)
            {
                //Application is not running, so ignore
                return;
            }
 
            PacketV1 packet = (PacketV1)p;
            Command command = (Command)packet.header.command;
            DataType dataType = DataType.undefined;
            int offset = 0;

            if (pid == DevicePid.TestJig)
            {
                // After the switch, NewInfoReceived fires for every reply from a TestJig, with
                // undefined when no case decoded anything.
                switch (command)
                {
                    case (Command)CommonCommand.getDescriptor:
                        dataType = DataType.descriptor;
                        break;

                    case Command.getStatus:
                        // 9 bytes is one flags byte, with bit 0 as the button, plus two floats. A
                        // wrong length logs the firmware version and leaves status and the poller
                        // untouched.
                        if (PayloadLengthWrong(packet, 9))
                        {
                            Log.AddLine("Failed to read status, firmware version " + FirmwareVersionToString() + " is not compatabled with this software version");
                        }
                        else
                        {
                            status.button = false;
                            if ((packet.payload[offset++] & 0x01) == 0x01) status.button = true;
                            status.temperature = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.analogueValue = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            dataType = DataType.status;

                            statusPoller.ReplyReceived();
                        }
                        break;

                    case Command.getSettings:
                        // Layout is baud (4), serial mode, analogue mode, power, trigger: 8 bytes
                        // in all. A shorter reply leaves settings unchanged.
                        if (PayloadTooShort(packet, 8)) break;
                        settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        settings.serialMode = (Settings.SerialMode)packet.payload[offset++];
                        settings.analogueMode = (Settings.AnalogueMode)packet.payload[offset++];
                        settings.power =  (packet.payload[offset++] != 0);
                        settings.triggerLevel =  (packet.payload[offset++] != 0);
                        dataType = DataType.settings;
                        break;

                    case Command.findClient:
                        // 14 bytes is five 16-bit fields and one 32-bit config, read in the order
                        // sn, pn, pid, config, firmware part number, firmware version. Shorter
                        // replies are not decoded but are still announced as undefined.
                        if (packet.payload.Length >= 14)
                        {
                            client.sn = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            client.pn = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            // A pid value not listed in DevicePid is kept as an unnamed enum
                            // value.
                            client.pid = (DevicePid)CommsMgr.Get16BitValue(packet.payload, ref offset);
                            client.config = CommsMgr.Get32BitValue(packet.payload, ref offset);
                            client.firmwarePn = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            client.firmwareVersion = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            dataType = DataType.client;
                        }
                        break;
                }
                if (NewInfoReceived != null) NewInfoReceived(dataType);
            }
        }


        public enum DataType
        {
            undefined,
            loadedSettings,
            status,
            settings,
            descriptor,
            client
        }
        /// <summary>
        /// Numbers run from getStatus = 10 to findClient = 16 in declaration order.
        /// </summary>
        enum Command
        {
            getStatus = 10,
            getSettings,
            setInterface,
            setPower,
            setTrigger,
            setAnalogueMode,
            findClient
        }
        public delegate void NewInfoReceivedDelegate(DataType dataType);
        public event NewInfoReceivedDelegate NewInfoReceived;

        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;

        public void GetStatus()
        {
            SendMsg( (int)Command.getStatus, stdTimeout);
        }

        public void SetPower(bool onOff)
        {
            byte[] data = new byte[1];
            data[0] = 0;
            settings.power = onOff;
            if (onOff) data[0] = 0x01;
            SendMsg((int)Command.setPower, stdTimeout, data);
        }

        public void SetAnalogueMode(Settings.AnalogueMode mode)
        {
            byte[] data = new byte[1];

            data[0] = (byte)mode;
            settings.analogueMode = mode;
            SendMsg((int)Command.setAnalogueMode, stdTimeout, data);
        }

        /// <summary>
        /// The payload is one byte: 0x01 for on, 0 for off.
        /// </summary>
        public void SetTrigger(bool onOff)
        {
            byte[] data = new byte[1];

            data[0] = 0;
            settings.triggerLevel = onOff;
            if (onOff) data[0] = 0x01;
            SendMsg((int)Command.setTrigger, stdTimeout, data);
        }

        /// <summary>
        /// Five-byte payload with the mode byte at index 0 and the baud rate packed from index 1.
        /// For example, RS485 at 115200 puts 1 in byte 0.
        /// </summary>
        public void SetInterface(Settings.SerialMode mode, int baudrate)
        {
            byte[] data = new byte[sizeof(int)+1] ;
            int index = 1;

            data[0] = (byte)mode;
            settings.serialMode = mode;
            settings.baudrate = baudrate ;
            CommsMgr.Pack32BitValue(baudrate, data, ref index);
            SendMsg((int)Command.setInterface, stdTimeout, data);
        }

        public void FindClient()
        {
            SendMsg((int)Command.findClient, stdTimeout);
        }


        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout);
        }


        /// <summary>
        /// SerialMode here has only RS232 and RS485, so a reply byte outside 0..1 becomes an
        /// unnamed enum value.
        /// </summary>
        public class Settings
        {
            public int baudrate;
            public enum SerialMode
            {
                RS232,
                RS485
            }
            public SerialMode serialMode;
            public enum AnalogueMode
            {
                voltage,
                current
            }
            public AnalogueMode analogueMode;
            public bool power;
            public bool triggerLevel;
        }

        /// <summary>
        /// Only baud rate and serial mode are reset; analogue mode, power and trigger keep their
        /// current values.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.serialMode = Settings.SerialMode.RS232;

            if (NewInfoReceived != null) NewInfoReceived(DataType.loadedSettings);
        }

        /// <summary>
        /// Identity of a device, as decoded from a 14-byte findClient reply.
        /// </summary>
        public class Client
        {
            public int sn;
            public int pn;
            public DevicePid pid;
            public int config;
            public int firmwarePn;
            public int firmwareVersion;
        }
    }
}
