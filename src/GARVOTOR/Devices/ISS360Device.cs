/*
 * Talks to an ISS360 device over the shared device link: public methods pack command payloads and
 * send them through SendMsg, and replies come back through the ReplyReceived event into
 * ISS360ReplyReceived. That handler ignores replies while the device is in bootloader mode or its
 * pid is not ISS360. It passes each remaining reply to the Ahrs helper, then decodes status,
 * settings, setup, sonar lines and chunked buffer reads into the status, settings, setup,
 * imageLine and list fields. After the decode it raises NewInfoReceived with a DataType so
 * listeners know which field changed. The status and image pollers are told when their replies
 * arrive, and Settings can also be saved to and loaded from a config file.
 */
using System;
using System.Collections.Generic;
using Comms.Packet;
using Comms;

namespace GARVOTOR.Devices
{
    public class ISS360Device : GarvotorDevice
    {
        public Status status { get; private set; }
        public Settings settings { get; private set; }
        public Setup setup { get; private set; }
        /// <summary>
        /// Latest decoded sonar line, reused for every getSonarData reply, so its contents are
        /// overwritten by the next line.
        /// </summary>
        public ImageLine imageLine;
        /// <summary>
        /// Samples gathered across chunked getAdcBuf replies; cleared only when GetAdcBuffer is
        /// called with append false.
        /// </summary>
        public List<short> adcData;
        public List<float> xcData;
        public List<float> energyData;
        public Ahrs ahrs;

        /// <summary>
        /// The reply handler notifies statusPoller after a correctly sized status reply, and
        /// imagePoller after every getSonarData reply, even one too short to decode.
        /// </summary>
        public AutoPoller statusPoller;
        public AutoPoller imagePoller;


        /// <summary>
        /// Attitude angles and quaternion from the last status reply, plus the buffer level word.
        /// </summary>
        public class Status
        {
            public float heading, pitch, roll;
            public float q0, q1, q2, q3 ;
            public int bufferLevel;
        }


        /// <summary>
        /// Both constructors share Initialise, so every field and event hookup exists however the
        /// device was created.
        /// </summary>
        public ISS360Device(uint dstAddress = 0xFFFFFFFF) : base(dstAddress)
        {
            Initialise();            
        }

        public ISS360Device(GarvotorDevice device) : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Creates the data holders and wires the Ahrs helper to this device's IMU command numbers.
        /// It subscribes both reply handlers before creating the pollers.
        /// </summary>
        void Initialise()
        {
            status = new Status();
            settings = new Settings();
            setup = new Setup();
            imageLine = new ImageLine();
            // 1000 is the cap on decoded samples per line; longer lines are cut to it in the
            // getSonarData case.
            imageLine.data = new int[1000];
            adcData = new List<short>();
            xcData = new List<float>();
            energyData = new List<float>();
            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias,
                (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);


            ReplyReceived += ISS360ReplyReceived ;
            ReplyTimeOut += ISS360ReplyTimeOut;

            status.heading = 0f;
            status.pitch = 0f;
            status.roll = 0f;
            status.q0 = 0f;
            status.q1 = 0f;
            status.q2 = 0f;
            status.q3 = 0f;

            statusPoller = new AutoPoller(this, (int)Command.getStatus);
            imagePoller = new AutoPoller(this, (int)Command.getSonarData);
        }

        /// <summary>
        /// Only a timed-out setSettings is reported; timeouts of other commands pass silently here.
        /// </summary>
        void ISS360ReplyTimeOut(Ipacket packetx, int timeout)
        {
            PacketV1 packet = (PacketV1)packetx;
            if (packet.header.command == (int)Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }
        }

        void ISS360ReplyReceived(Ipacket packetx)
        {
            if (mode == DeviceMode.Bootloader)
            {
                //Application is not running, so ignore
                return;
            }

            PacketV1 packet = (PacketV1)packetx;
            Command command = (Command)packet.header.command;
            DataType dataType = DataType.undefined;
            int offset = 0;

            // Replies are decoded only when the identified product is ISS360; otherwise
            // NewInfoReceived is not raised either.
            if (pid == DevicePid.ISS360)
            {
                //Inform the ahrs of any new data
                ahrs.ProcessReply(packet.header.command, packet.payload);

                // Each case sets dataType only when it decoded something. After the switch
                // NewInfoReceived always fires, so setSettings or an intermediate buffer chunk is
                // announced as DataType.undefined.
                switch (command)
                {
                    case (Command)CommonCommand.getDescriptor:
                        dataType = DataType.descriptor;
                        break;

                    case Command.getStatus:
                        // 30 bytes is seven four-byte floats plus one 16-bit level. The payload
                        // order is pitch, roll, heading, which differs from the field declaration
                        // order.
                        if (!PayloadLengthWrong(packet, 30))
                        {
                            status.pitch = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.roll = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.heading = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.q0 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.q1 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.q2 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.q3 = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            status.bufferLevel = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);
                            dataType = DataType.status;

                            statusPoller.ReplyReceived();
                        }
                        break;

                    case Command.getImuData:
                        dataType = DataType.imuData;
                        break;

                    case Command.getSettings:
                        if (!PayloadLengthWrong(packet, 53))
                        {
                            settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref offset);
                            settings.serialMode = (Settings.SerialMode)packet.payload[offset++];
                            settings.ipAddress = (uint)CommsMgr.Get32BitValue(packet.payload, ref offset);
                            settings.netMask = (uint)CommsMgr.Get32BitValue(packet.payload, ref offset);
                            // One flags byte holds three booleans: bit 0 DHCP, bit 1 horizontal,
                            // bit 2 inverted. The offset advances only after all three are read,
                            // matching the packing in SetSettings.
                            settings.useDhcp = (packet.payload[offset] & 0x01) == 0x01;
                            settings.orientationHorizontal = (packet.payload[offset] & 0x02) == 0x02;
                            settings.orientationInverted = (packet.payload[offset] & 0x04) == 0x04;
                            offset++;
                            settings.headingOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            settings.pitchOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            settings.rollOffset = CommsMgr.GetfloatValue(packet.payload, ref offset);
                            dataType = DataType.settings;
                        }
                        break;

                    case Command.setSettings:
                        Log.AddLine("Settings updated");
                        break;

                    case Command.getImuCal:
                        dataType = DataType.imuCal;
                        break;

                    // Fields are read in the same order SetSetup packs them, so changing one
                    // layout means changing both.
                    case Command.getSetup:
                        setup.running = packet.payload[offset++] != 0;
                        setup.maxTime = CommsMgr.GetfloatValue(packet.payload, ref offset) ;
                        setup.minTime = CommsMgr.GetfloatValue(packet.payload, ref offset) ;
                        setup.startFrequency = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        setup.endFrequency = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        setup.txPulseWidthUs = CommsMgr.Get16BitValue(packet.payload, ref offset);
                        setup.txPulseAmplitude =  packet.payload[offset++] ;
                        setup.stepDirection = packet.payload[offset++];
                        setup.stepSize = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        setup.sectorStart = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        setup.sectorSize = CommsMgr.Get32BitValue(packet.payload, ref offset);
                        setup.flybackMode = packet.payload[offset++];
                        setup.max = CommsMgr.Get16BitValue(packet.payload, ref offset);
                        setup.min = CommsMgr.Get16BitValue(packet.payload, ref offset);
                        setup.points = CommsMgr.Get16BitValue(packet.payload, ref offset);
                        setup.dataType = packet.payload[offset++];
                        dataType = DataType.setup;
                        break;

                    // Buffer reads are chunked: each non-empty reply appends its samples and at
                    // once requests the next chunk at the byte count received so far. For example,
                    // after two 512-byte chunks there are 512 samples, so the next request carries
                    // offset 1024. Only the empty reply that ends the loop announces adcWaveForm.
                    case Command.getAdcBuf:
                        if (packet.payload.Length == 0)
                        {
                            dataType = DataType.adcWaveForm;
                        }
                        else
                        {
                            // Integer division drops a trailing odd byte.
                            int length = (packet.payload.Length / 2);
                            for (int ii = 0; ii < length; ii++)
                            {
                                adcData.Add((short)CommsMgr.Get16BitValue(packet.payload, ref offset));
                            }
                            GetAdcBuffer(adcData.Count * 2, true);
                        }
                        break;

                    case Command.getXcBuf:
                        if (packet.payload.Length == 0)
                        {
                            dataType = DataType.xcData;
                        }
                        else
                        {
                            // Four bytes per float, so the next request offset xcData.Count*4
                            // equals the bytes received since the last clear.
                            int length = (packet.payload.Length / 4);
                            for (int ii = 0; ii < length; ii++)
                            {
                                xcData.Add(CommsMgr.GetfloatValue(packet.payload, ref offset));
                            }
                            GetXcBuffer(xcData.Count*4, true);
                        }
                        break;

                    case Command.getEnergyBuf:
                        if (packet.payload.Length == 0)
                        {
                            dataType = DataType.energyData;
                        }
                        else
                        {
                            // Same chunk loop as the xc buffer, ending on an empty reply that
                            // announces energyData.
                            int length = (packet.payload.Length / 4);
                            for (int ii = 0; ii < length; ii++)
                            {
                                energyData.Add(CommsMgr.GetfloatValue(packet.payload, ref offset));
                            }
                            GetEnergyBuffer(energyData.Count*4, true);
                        }
                        break;

                    case Command.getSonarData:
                        // The payload is a 16-bit angle word and a 16-bit time, then samples from
                        // byte 4. Shorter payloads leave imageLine untouched.
                        if (packet.payload.Length >= 4)
                        {
                            imageLine.length = packet.payload.Length - 4;
                            imageLine.angle = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            imageLine.dataType = 0;
                            // For example, a 204-byte payload with angle word 0x4123 gives
                            // dataType 1, length (204-4)/2 = 100 and angle 0x0123.
                            if ((imageLine.angle & 0xC000) == 0x4000)  //Just use top two bits
                            {
                                imageLine.dataType = 1;
                                imageLine.length /= 2;
                            }
                                
                            imageLine.angle &= 0x3FFF;
                            imageLine.timeMs = CommsMgr.Get16BitValue(packet.payload, ref offset);
                            imageLine.minTime = setup.minTime;
                            imageLine.maxTime = setup.maxTime;

                            // The clamp comes after the halving, so the count is in samples; an
                            // 8-bit line of 2404 bytes gives 2400, cut to 1000.
                            if (imageLine.length > imageLine.data.Length)
                            {
                                imageLine.length = imageLine.data.Length;
                            }

                            if (imageLine.dataType == 1)
                            {

                                for (int ii = 0; ii < imageLine.length; ii++)
                                {
                                    imageLine.data[ii] = CommsMgr.Get16BitValue(packet.payload, ref offset);
                                }
                            }
                            else
                            {
                                // Array.Copy widens each byte into an int slot, starting right
                                // after the two header words.
                                Array.Copy(packet.payload, 4, imageLine.data, 0, imageLine.length);
                            }
                            dataType = DataType.getSonarData;
                        }
                        imagePoller.ReplyReceived();
                        break;

                }
                if (NewInfoReceived != null) NewInfoReceived(dataType);
            }
        }

        /// <summary>
        /// Tells NewInfoReceived listeners which field was refreshed; loadedSettings comes from a
        /// file or the defaults, not from the device.
        /// </summary>
        public enum DataType
        {
            undefined,
            loadedSettings,
            status,
            imuData,
            imuCal,
            settings,
            descriptor,
            setup,
            adcWaveForm,
            getSonarData,
            xcData,
            energyData
        }
        /// <summary>
        /// Numbers start at 10 and count up in declaration order, so getSonarData is 23 and
        /// getEnergyBuf is 26. Inserting a member shifts every later number sent to the device.
        /// </summary>
        enum Command
        {
            getStatus = 10,
            getImuData,
            getSettings,
            setSettings,
            getImuCal,
            setGyroBias,
            setAccelBias,
            setMagBias,
            autoAccelBias,
            autoGyroBias,
            getSetup,
            setSetup,
            homeHead,
            getSonarData,
            getAdcBuf,
            getXcBuf,
            getEnergyBuf
        }
        public delegate void NewInfoReceivedDelegate(DataType dataType);
        public event NewInfoReceivedDelegate NewInfoReceived;

        public delegate void CmdFailedDelegate();
        public event CmdFailedDelegate CmdFailed;


        /// <summary>
        /// Ping, motor power and DAC use the raw command numbers 29, 28 and 27, outside the Command
        /// enum.
        /// </summary>
        public void Ping()
        {
            SendMsg(29, 0, null);
        }

        public void SetMotorPower(int power)
        {
            byte[] data = new byte[1];
            // The cast keeps only the low 8 bits, so 300 is sent as 44.
            data[0] = (byte)power;
            SendMsg(28, 0, data);
        }

        public void SetDac(double voltage)
        {
            byte[] data = new byte[4];
            int offset = 0;

            // The voltage is narrowed to float and packed into four bytes.
            CommsMgr.PackFloat((float)voltage, data, ref offset);
            SendMsg(27, 0, data);
        }

        /// <summary>
        /// offset is a byte position in the device's buffer. Call with 0 and append false to start
        /// a fresh read; the reply handler then continues with append true until an empty reply.
        /// </summary>
        public void GetAdcBuffer(int offset = 0, bool append = false)
        {
            byte[] data = new byte[4];
            int valIndex = 0;

            if (!append) adcData.Clear();
            CommsMgr.Pack32BitValue(offset, data, ref valIndex);
            // Passes 60000 as the second SendMsg argument, where the xc and energy reads pass
            // 1000.
            SendMsg((int)Command.getAdcBuf, 60000, data);
        }

        public void GetXcBuffer(int offset = 0, bool append = false)
        {
            byte[] data = new byte[4];
            int valIndex = 0;

            if (!append) xcData.Clear();
            CommsMgr.Pack32BitValue(offset, data, ref valIndex);
            SendMsg((int)Command.getXcBuf, 1000, data);
        }

        public void GetEnergyBuffer(int offset = 0, bool append = false)
        {
            byte[] data = new byte[4];
            int valIndex = 0;

            if (!append)  energyData.Clear();
            CommsMgr.Pack32BitValue(offset, data, ref valIndex);
            SendMsg((int)Command.getEnergyBuf, 1000, data);
        }


 
        
        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout);
        }

        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout);
        }

        public void GetSetup()
        {
            SendMsg((int)Command.getSetup, stdTimeout);
        }

        /// <summary>
        /// indexesOnly sends a one-byte payload of 1; otherwise the command goes with no payload.
        /// </summary>
        public void HomeHead(bool indexesOnly)
        {
            if (indexesOnly)
            {
                byte[] data = new byte[1];
                data[0] = 1;
                SendMsg((int)Command.homeHead, stdTimeout, data);
            }
            else
            {
                SendMsg((int)Command.homeHead, stdTimeout);
            }
        }

        /// <summary>
        /// Local copy of device settings, filled by a getSettings reply, a settings file or
        /// LoadDefaultSettings.
        /// </summary>
        public class Settings
        {
            public int baudrate;
            public enum SerialMode
            {
                RS232,
                RS485,
                RS485Term
            }
            public SerialMode serialMode;
            public uint ipAddress;
            public uint netMask;
            public bool useDhcp;
            public bool orientationHorizontal;
            public bool orientationInverted;
            public float headingOffset, pitchOffset, rollOffset ;
        }

        /// <summary>
        /// Packs the argument, not this device's settings property. The order matches what the
        /// getSettings case reads: baud, serial mode byte, IP, netmask, flags byte, three offsets.
        /// Bytes past the packed fields stay zero. Flags example: useDhcp with inverted gives
        /// 0x01|0x04 = 0x05. With confirm false, 0 is passed instead of stdTimeout.
        /// </summary>
        public void SetSettings(Settings settings, bool confirm=true)
        {
            int offset = 0;
            byte[] data = new byte[52];

            CommsMgr.Pack32BitValue(settings.baudrate, data, ref offset);
            data[offset++] = (byte)settings.serialMode;
            CommsMgr.Pack32BitValue((int)settings.ipAddress, data, ref offset);
            CommsMgr.Pack32BitValue((int)settings.netMask, data, ref offset);
            data[offset] = 0;
            if (settings.useDhcp) data[offset] |= 0x01;
            if (settings.orientationHorizontal) data[offset] |= 0x02;
            if (settings.orientationInverted) data[offset] |= 0x04;
            offset++;
            CommsMgr.PackFloat(settings.headingOffset, data, ref offset);
            CommsMgr.PackFloat(settings.pitchOffset, data, ref offset);
            CommsMgr.PackFloat(settings.rollOffset, data, ref offset);
            if(confirm) SendMsg((int)Command.setSettings, stdTimeout, data);
            else SendMsg((int)Command.setSettings, 0, data);
        }


        public class Setup
        {
            public bool running = false;
            public float maxTime = 0;
            public float minTime = 0;
            public int startFrequency = 0;
            public int endFrequency = 0;
            public int txPulseWidthUs = 0;
            public int txPulseAmplitude = 0;
            public int stepDirection = 0;
            public int stepSize = 0;
            public int sectorStart = 0;
            public int sectorSize = 0;
            public int flybackMode = 0;
            public int max = 0;
            public int min = 0;
            public int points = 0;
            public int dataType = 0;
        }

        /// <summary>
        /// Sends the given setup, then queues GetSetup, so the setup field is refreshed from the
        /// device's reply rather than from the argument.
        /// </summary>
        public void SetSetup(Setup setup)
        {
            int offset = 0;
            byte[] data = new byte[47];

            data[offset] = 0;
            if (setup.running)  data[offset] = 0x01;
            offset++;
            CommsMgr.PackFloat(setup.maxTime, data, ref offset);
            CommsMgr.PackFloat(setup.minTime, data, ref offset);
            CommsMgr.Pack32BitValue(setup.startFrequency, data, ref offset);
            CommsMgr.Pack32BitValue(setup.endFrequency, data, ref offset);
            CommsMgr.Pack16BitValue(setup.txPulseWidthUs, data, ref offset);
            data[offset++] = (byte)setup.txPulseAmplitude;
            data[offset++] = (byte)setup.stepDirection;
            CommsMgr.Pack32BitValue(setup.stepSize, data, ref offset);
            CommsMgr.Pack32BitValue(setup.sectorStart, data, ref offset);
            CommsMgr.Pack32BitValue(setup.sectorSize, data, ref offset);
            data[offset++] = (byte)setup.flybackMode;
            CommsMgr.Pack16BitValue(setup.max, data, ref offset);
            CommsMgr.Pack16BitValue(setup.min, data, ref offset);
            CommsMgr.Pack16BitValue(setup.points, data, ref offset);
            data[offset++] = (byte)setup.dataType;

            SendMsg((int)Command.setSetup, stdTimeout, data);
            GetSetup();
        }

        /// <summary>
        /// Writes serial number and firmware version strings plus baud rate, serial mode, the three
        /// offsets and orientation flags. IP address, netmask and DHCP are not stored.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            ConfigFile file = new ConfigFile();

            file.Add("info", "serial number", AddressToString());
            file.Add("info", "firmware version", FirmwareVersionToString());

            file.Add("comms", "baudrate", current.baudrate );
            file.Add("comms", "serial mode", current.serialMode.ToString());

            file.Add("ahrs", "heading offset", current.headingOffset);
            file.Add("ahrs", "pitch offset", current.pitchOffset);
            file.Add("ahrs", "roll offset", current.rollOffset);
            file.Add("ahrs", "horizontal", current.orientationHorizontal);
            file.Add("ahrs", "inverted", current.orientationInverted);

            file.Save(fileName, "ISS360", 1.0);
        }


        /// <summary>
        /// Returns 0 for any name that is not defined (the match is case-sensitive), so an unknown
        /// serial mode falls back to RS232. For example, "RS485" gives 1.
        /// </summary>
        int GetEnumValue(Type enumType, string str)
        {
            if (!Enum.IsDefined(enumType, str)) return 0 ;
            return Convert.ToInt32(Enum.Parse(enumType, str));
        }


        /// <summary>
        /// The file must load and report device ISS360, type settings and version 1.0; otherwise
        /// only a log line results and settings stay as they were. Fallback values of 9600, RS232,
        /// 0 and false are passed for each key. Network fields are left untouched.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            ConfigFile file = new ConfigFile();

            if (file.LoadFromFile(fileName))
            {
                if (file.xmlDevice == "ISS360" && file.xmlType == "settings" && file.xmlVersion == 1.0)
                {
                    settings.baudrate = file.GetValue("comms", "baudrate", 9600);
                    string mode = file.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                    settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), mode);

                    settings.headingOffset = file.GetValue("ahrs", "heading offset", 0.0f);
                    settings.pitchOffset = file.GetValue("ahrs", "pitch offset", 0.0f);
                    settings.rollOffset = file.GetValue("ahrs", "roll offset", 0.0f);

                    settings.orientationHorizontal = file.GetValue("ahrs", "horizontal", false);
                    settings.orientationInverted = file.GetValue("ahrs", "inverted", false);

                    if (NewInfoReceived != null) NewInfoReceived(DataType.loadedSettings);
                }
                else
                {
                    Log.AddLine("Invalid Settings file");
                }
            }
            else
            {
                Log.AddLine("Invalid Settings file");
            }
        }

        /// <summary>
        /// Resets to fixed defaults, then announces loadedSettings so listeners refresh as if a
        /// file had been loaded.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.serialMode = Settings.SerialMode.RS232;
            settings.ipAddress = 0x6401A8C0;    // 192.168.1.100
            settings.useDhcp = true;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;
            settings.headingOffset = 0.0f;
            settings.pitchOffset = 0.0f;
            settings.rollOffset = 0.0f;

            if (NewInfoReceived != null) NewInfoReceived(DataType.loadedSettings);
        }

        /// <summary>
        /// angle is the 14-bit value left after the type bits are stripped, and dataType is 0 for
        /// 8-bit and 1 for 16-bit samples. length counts the valid entries in data. minTime and
        /// maxTime are copied from setup when the line is decoded.
        /// </summary>
        public class ImageLine
        {
            public int angle;
            public int dataType;
            public int timeMs;
            public int length;
            public float minTime;
            public float maxTime;
            public int[] data;
        }
    }
}
