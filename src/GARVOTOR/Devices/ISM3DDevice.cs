/*
 * Drives an ISM3D attitude sensor over the packet link. Public methods send command codes, and the
 * reply handler decodes the answers into the shared Status and Settings objects, then raises
 * NewInfoReceived with a DataType tag so listeners know what changed. Every reply from an ISM3D is
 * also passed to the Ahrs helper. A getStatus reply that decodes is acknowledged to the status
 * AutoPoller. Settings can be decoded from the device, packed and sent back, or saved to and
 * loaded from a config file, and AddToLog appends the latest attitude and optional GPS position to
 * a CSV file opened by NewLog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Comms;
using Comms.Packet;
using GARVOTOR.core;

namespace GARVOTOR.Devices
{
    public class ISM3DDevice : GarvotorDevice
    {
        /// <summary>
        /// Command codes sent in, and matched against, the packet header's command field; Ahrs
        /// receives several of them as plain ints so it can build its own requests.
        /// </summary>
        private enum Command
        {
            DevDescriptor = 0x02,
            getStatus = 0x0A,
            getImuData = 0x0B,
            getSettings = 0x0C,
            setSettings = 0x0D,
            getImuCal = 0x0E,
            setGyroBias = 0x0F,
            setAccelBias = 0x10,
            setMagBias = 0x11,
            autoAccelBias = 0x12,
            autoGyroBias = 0x13,
            testUart = 0x1E
        }

        /// <summary>
        /// Tag passed to NewInfoReceived; loadedSettings comes from local file or default loading
        /// rather than from a device reply, and undefined is sent for replies with no decoded data.
        /// </summary>
        public enum DataType
        {
            undefined,
            loadedSettings,
            status,
            imuData,
            imuCal,
            settings,
            descriptor
        };

        public delegate void CmdFailedDelegate();

        public delegate void NewInfoReceivedDelegate(DataType dataType);

        /// <summary>
        /// Fixed en-GB culture so logged numbers always use a dot decimal separator and never clash
        /// with the CSV commas.
        /// </summary>
        private CultureInfo culture;
        public Ahrs ahrs;

        /// <summary>
        /// Set by NewLog and consumed by the next AddToLog, which then builds the real file path
        /// into logPath.
        /// </summary>
        private Boolean newLog;
        private String  logPath;

        public event NewInfoReceivedDelegate NewInfoReceived;
        public event CmdFailedDelegate       CmdFailed;

        public AutoPoller statusPoller;

        /// <summary>
        /// Display names for the output-string ids; the index matches Settings.ahrsOutputStr, and
        /// the 10 entries give a count of 9 when no device is connected.
        /// </summary>
        public string[] outputString { get; private set; } = new[] {
            "No string output", 
            "Brightwater Instruments -> Heading, pitch, roll", 
            "Brightwater Instruments -> Quaternion", 
            "Brightwater Instruments -> accelerometer, gyro, magnetometer", 
            "TCM2 -> compass, pitch, roll", 
            "$HEHDT -> compass",
            "$PRDID -> pitch, roll, heading",
            "TSS1",
            "Brightwater Instruments -> heading, pitch, roll, accelerometer, gyro, magnetometer",
            "Brightwater Instruments -> w,x,y,z, accelerometer, gyro, magnetometer"
        };

        public ISM3DDevice(uint dstAddress = 0xFFFFFFFF) : base(dstAddress)
        {
            Initialise();
        }

        public ISM3DDevice(GarvotorDevice device) : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Shared by both constructors so each instance creates its own Status, Settings, Ahrs and
        /// AutoPoller and subscribes its reply and timeout handlers exactly once.
        /// </summary>
        private void Initialise()
        {
            newLog   = false;
            culture = new CultureInfo("en-GB");
            status   = new Status();
            settings = new Settings();
            ahrs     = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias,
                (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);

            ReplyReceived    += ISM3DReplyReceived;
            ReplyTimeOut     += ISM3DReplyTimeOut;

            status.heading = 0.0f;
            status.pitch   = 0.0f;
            status.roll    = 0.0f;
            status.q0      = 0.0f;
            status.q1      = 0.0f;
            status.q2      = 0.0f;
            status.q3      = 0.0f;
            
            // getStatus replies acknowledge this poller through ReplyReceived.
            statusPoller = new AutoPoller(this, (int)Command.getStatus);
        }

        /// <summary>
        /// Latest attitude, as Euler angles plus a quaternion, filled from getStatus replies and
        /// read by AddToLog.
        /// </summary>
        public class Status
        {
            public float heading, pitch, roll;
            public float q0, q1, q2, q3;
        }

        /// <summary>
        /// Device configuration mirrored field for field by the getSettings decoder, SetSettings,
        /// the config file and LoadDefaultSettings, so a new field must be added to all of them.
        /// </summary>
        public class Settings
        {
            public Int32 baudrate;
            public enum SerialParity
            {
                None,
                Odd,
                Even,
                Mark,
                Space
            };

            public SerialParity parity;
            public int wordLength, stopBits;
            public enum SerialMode { RS232, RS485, RS485Term };
            public SerialMode serialMode;
            public int mode;
            public float headingOffset, pitchOffset, rollOffset;
            public Boolean inertialMode, orientationHorizontal, orientationInverted, ahrsUseAutoInterval, ahrsUseString;
            public int ahrsAutoIntervalMs;
            public string ahrsInterrogationStr;
            public int ahrsOutputStr;
            public int ahrsOutputStrCount;
        }

        public Status status { get; private set; }
        public Settings settings { get; private set; }
        public GPS gps { get; set; }

        /// <summary>
        /// Only a timed-out setSettings is reported; timeouts for every other command are ignored
        /// here.
        /// </summary>
        void ISM3DReplyTimeOut(Ipacket packetx, int timeout)
        {
            var packet = (PacketV1) packetx;
            switch ((Command) packet.header.command)
            {
                default:
                    break;

                case Command.setSettings:
                    Log.AddLine("Warning: settings failed to update");
                    break;
            }
        }

        /// <summary>
        /// Runs for every reply; replies in bootloader mode or from a device whose pid is not ISM3D
        /// are dropped before any decoding or event.
        /// </summary>
        void ISM3DReplyReceived(Ipacket packetx)
        {
            var i = 0;
            var dataType = DataType.undefined;

            if (mode == DeviceMode.Bootloader) return;

            var packet = (PacketV1) packetx;
            var command = (Command) packet.header.command;
            if (pid == DevicePid.ISM3D)
            {
                // Ahrs sees the raw command and payload first, so its own commands such as
                // getImuData are decoded there and only tagged below.
                ahrs.ProcessReply(packet.header.command, packet.payload);

                switch (command)
                {
                    default:
                        break;

                    case Command.DevDescriptor:
                        dataType = DataType.descriptor;
                        break;

                    // Expects 28 bytes, seven little floats in the order pitch, roll, heading, q0
                    // to q3, which differs from the field order in Status; a wrong length leaves
                    // dataType undefined and the poller unacknowledged.
                    case Command.getStatus:             //7 floats
                        if (!PayloadLengthWrong(packet, 4 + 6 * 4))
                        {
                            status.pitch = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.roll = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.heading = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q0 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q1 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q2 = CommsMgr.GetfloatValue(packet.payload, ref i);
                            status.q3 = CommsMgr.GetfloatValue(packet.payload, ref i);

                            ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);

                            dataType = DataType.status;
                            statusPoller.ReplyReceived();
                        }
                        break;

                    case Command.getImuData:
                        dataType = DataType.imuData;
                        break;

                    // Layout: baud 0–3, parity 4, word length 5, stop bits 6, serial mode 7, mode
                    // 8–11, three offsets 12–23, flag bytes 24 and 25, interval 26–29, string
                    // length 30, string 31–50, output id 51, output count 52.
                    case Command.getSettings:  //53 bytes
                        if (!PayloadLengthWrong(packet, 53))
                        {
                            settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref i);
                            settings.parity = (Settings.SerialParity)packet.payload[i++];
                            settings.wordLength = packet.payload[i++];
                            settings.stopBits = packet.payload[i++];
                            settings.serialMode = (Settings.SerialMode)packet.payload[i++];
                            settings.mode = CommsMgr.Get32BitValue(packet.payload, ref i);
                            settings.headingOffset = CommsMgr.GetfloatValue(packet.payload, ref i);                            
                            settings.pitchOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            settings.rollOffset = CommsMgr.GetfloatValue(packet.payload, ref i);
                            // Bit 0 is inverted: a clear bit means inertial mode, and SetSettings
                            // sets the bit only when inertialMode is false.
                            settings.inertialMode = (packet.payload[i] & 0x00000001) != 0x00000001;
                            settings.orientationHorizontal = (packet.payload[i] & 0x00000002) == 0x00000002;
                            settings.orientationInverted = (packet.payload[i] & 0x00000004) == 0x00000004;
                            i++;
                            settings.ahrsUseAutoInterval = (packet.payload[i] & 0x00000004) == 0x00000004;
                            settings.ahrsUseString = (packet.payload[i] & 0x00000008) == 0x00000008;
                            i++;
                            settings.ahrsAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref i);
                            var lenB =  packet.payload[i++];

                            // The length byte is capped at 20, but the index always skips the
                            // whole 20-byte field; for example a length of 3 decodes 3 bytes and i
                            // still moves from 31 to 51.
                            settings.ahrsInterrogationStr = Encoding.UTF8.GetString(packet.payload, i, Math.Min((int)lenB, 20));
                            i += 20;
                            settings.ahrsOutputStr = packet.payload[i++];
                            settings.ahrsOutputStrCount = packet.payload[i++];
                            dataType = DataType.settings;
                        }
                        break;

                    case Command.setSettings:                      
                        Log.AddLine("Settings updated");
                        break;

                    case Command.getImuCal:
                        dataType = DataType.imuCal;
                        break;

                    case Command.setGyroBias:
                        break;

                    case Command.setAccelBias:
                        break;

                    case Command.setMagBias:
                        break;

                    case Command.autoAccelBias:
                        break;

                    case Command.autoGyroBias:
                        break;
                }
                // Raised for every ISM3D reply, including unmatched commands and failed length
                // checks, where the tag is undefined.
                if (NewInfoReceived != null)
                {
                    NewInfoReceived(dataType);
                }
            }
        }

        /// <summary>
        /// Counts bytes from offset up to the first zero or the array end; for bytes 41 42 00 at
        /// offset 0 it returns 2.
        /// </summary>
        int StrLen(byte[] data, int offset)
        {
            var n = offset;

            while ((n < data.Length) && (data[n] != 0)) n++;

            return n - offset;
        }

        /// <summary>
        /// Only records the base folder; the folder and file are created lazily by the next
        /// AddToLog.
        /// </summary>
        public void NewLog(string path)
        {
            logPath = path;
            newLog  = true;
        }

        /// <summary>
        /// The first call after NewLog builds base\address\dd_MM_yy-H_mm_ss.csv in UTC and writes
        /// the header; later calls only append, so calling NewLog again needs the base path again
        /// because logPath now holds the file path.
        /// </summary>
        public void AddToLog()
        {
            if (newLog)
            {
                newLog  = false;
                logPath = logPath + "\\" + AddressToString();
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                logPath = logPath + "\\" + DateTime.UtcNow.ToString("dd_MM_yy-H_mm_ss") + ".csv";
                
                //csv file
                var txt = "Date, Time, Heading, Pitch, Roll, Longitude, Latitude, Altitude (meters)\r\n";
                File.WriteAllText(logPath, txt);
            }

            // Before any NewLog the path is null and File.Exists returns false, so nothing is
            // written.
            if (File.Exists(logPath))
            {
                var entry = String.Format(culture, "{0:dd/MM/yy}, {1:H:mm:ss}, {2:0.00}, {3:0.00}, {4:0.00}", DateTime.UtcNow, DateTime.UtcNow, status.heading, status.pitch, status.roll);
                
                // Without a GPS object or a valid fix, zeros are written so each row keeps the
                // same eight columns as the header.
                if (gps != null && gps.fixQuality != GPS.FixQuality.Invalid)
                {
                    entry += string.Format(culture, ", {0:0.000000}, {1:0.000000}, {2:0.000}\r\n", gps.Longitude, gps.Latitude, gps.MSLAltitude);
                }
                else
                {
                    entry += ", 0.000000, 0.000000, 0.000\r\n";
                }
                File.AppendAllText(logPath, entry);
            }
        }

        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout);
        }

        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout);
        }

        /// <summary>
        /// Packs the same layout as the getSettings reply up to the output id, without the leading
        /// string-length byte or the trailing output count.
        /// </summary>
        public void SetSettings(Settings settings, Boolean confirm = true)
        {
            var ix = 0;
            var payload = new byte[52];

            CommsMgr.Pack32BitValue(settings.baudrate, payload, ref ix);
            payload[ix++] = (byte) settings.parity;
            payload[ix++] = (byte) settings.wordLength;
            payload[ix++] = (byte) settings.stopBits;
            payload[ix++] = (byte) settings.serialMode;
            CommsMgr.Pack32BitValue(settings.mode, payload, ref ix);
            CommsMgr.PackFloat(settings.headingOffset, payload, ref ix);
            CommsMgr.PackFloat(settings.pitchOffset, payload, ref ix);
            CommsMgr.PackFloat(settings.rollOffset, payload, ref ix);
            // Both flag bytes are cleared before OR-ing so stale bits from the new array never
            // leak through, and the bit positions match the decoder.
            payload[ix] = 0;
            if (!settings.inertialMode) payload[ix] |= 0x01;
            if (settings.orientationHorizontal) payload[ix] |= 0x02;
            if (settings.orientationInverted) payload[ix] |= 0x04;
            ix++;
            payload[ix] = 0;
            if (settings.ahrsUseAutoInterval) payload[ix] |= 0x04;
            if (settings.ahrsUseString) payload[ix] |= 0x08;
            ix++;
            CommsMgr.Pack32BitValue(settings.ahrsAutoIntervalMs, payload, ref ix);
            CommsMgr.PackString(settings.ahrsInterrogationStr, 20, payload, ref ix);
            payload[ix++] = (byte)settings.ahrsOutputStr;

            // With confirm false the message goes out with a zero timeout instead of stdTimeout.
            if (confirm)
                SendMsg((int)Command.setSettings, stdTimeout, payload);
            else
                SendMsg((int)Command.setSettings, 0, payload);
        }

        public void TestUart()
        {
            SendMsg((int)Command.testUart, stdTimeout);
        }

        /// <summary>
        /// Writes device identity plus every Settings field except the output count under info,
        /// comms and ahrs sections; enums are stored by name.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            var conf = new ConfigFile();
            conf.Add("info", "serial number", AddressToString(), true);
            conf.Add("info", "firmware version", FirmwareVersionToString(), true);

            conf.Add("comms", "baudrate", current.baudrate, true);
            conf.Add("comms", "parity", current.parity.ToString(), true);
            conf.Add("comms", "data bits", current.wordLength, true);
            conf.Add("comms", "stop bits", current.stopBits, true);
            conf.Add("comms", "serial mode", current.serialMode.ToString(), true);
            conf.Add("ahrs", "mode", current.mode, true);
            conf.Add("ahrs", "heading offset", current.headingOffset, true);
            conf.Add("ahrs", "pitch offset", current.pitchOffset, true);
            conf.Add("ahrs", "roll offset", current.rollOffset, true);
            conf.Add("ahrs", "inertial mode", current.inertialMode, true);
            conf.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            conf.Add("ahrs", "inverted", current.orientationInverted, true);
            conf.Add("ahrs", "output string id", current.ahrsOutputStr, true);
            conf.Add("ahrs", "enable autonomos output", current.ahrsUseAutoInterval, true);
            conf.Add("ahrs", "autonomos output rate", current.ahrsAutoIntervalMs, true);
            conf.Add("ahrs", "enable interrogation string", current.ahrsUseString, true);
            // The interrogation string is escaped so control characters such as a carriage return
            // survive in the file; LoadSettingFromFile unescapes it.
            conf.Add("ahrs", "interrogation string", Uri.EscapeUriString(current.ahrsInterrogationStr), true);

            conf.Save(fileName, "ISM3D", 1.0);
        }

        /// <summary>
        /// Maps an enum name to its number, falling back to 0 for names that are not defined; the
        /// check is case-sensitive, so "Odd" gives 1 and "odd" gives 0.
        /// </summary>
        int GetEnumValue (Type enumType, string str)
        {
            if (!Enum.IsDefined(enumType, str)) 
                return 0;

            return Convert.ToInt32(Enum.Parse(enumType, str));
        }

        /// <summary>
        /// Accepts only an ISM3D settings file of version 1.0; otherwise, or if loading fails, it
        /// logs a message and leaves settings untouched.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            var conf = new ConfigFile();

            if (conf.LoadFromFile(fileName))
            {
                // Each value has a fallback used when the key is absent, so an older file with
                // missing keys still loads.
                if (conf.xmlDevice == "ISM3D" && conf.xmlType == "settings" && conf.xmlVersion == 1.0)
                {
                    settings.baudrate = conf.GetValue("comms", "baudrate", 9600);
                    var temp = conf.GetValue("comms", "parity", Settings.SerialParity.None.ToString());
                    settings.parity = (Settings.SerialParity)GetEnumValue(typeof(Settings.SerialParity), temp);
                    settings.wordLength = conf.GetValue("comms", "data bits", 8);
                    settings.stopBits = conf.GetValue("comms", "stop bits", 1);
                    temp = conf.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
                    settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), temp);
                    settings.mode = conf.GetValue("ahrs", "mode", 0);
                    settings.headingOffset = conf.GetValue("ahrs", "heading offset", 0.0f);
                    settings.pitchOffset = conf.GetValue("ahrs", "pitch offset", 0.0f);
                    settings.rollOffset = conf.GetValue("ahrs", "roll offset", 0.0f);
                    settings.inertialMode = conf.GetValue("ahrs", "inertial mode", true);
                    settings.orientationHorizontal = conf.GetValue("ahrs", "horizontal", false);
                    settings.orientationInverted = conf.GetValue("ahrs", "inverted", false);
                    settings.ahrsOutputStr = conf.GetValue("ahrs", "output string id", 1);
                    settings.ahrsUseAutoInterval = conf.GetValue("ahrs", "enable autonomos output", false);
                    settings.ahrsAutoIntervalMs = conf.GetValue("ahrs", "autonomos output rate", 1000);
                    settings.ahrsUseString = conf.GetValue("ahrs", "enable interrogation string", false);
                    settings.ahrsInterrogationStr = Uri.UnescapeDataString(conf.GetValue("ahrs", "interrogation string", "o"));
                    
                    // A connected device reports its own output count in getSettings, so the local
                    // count is only filled in offline.
                    if (!connected)
                    {
                        settings.ahrsOutputStrCount = outputString.Length-1;
                    }

                    if (NewInfoReceived != null)
                    {
                        NewInfoReceived(DataType.loadedSettings);
                    }
                    
                    return;
                }
            }
            Log.AddLine("Invalid Settings file");
        }

        /// <summary>
        /// Fills settings with factory values but leaves ahrsOutputStr unchanged, and uses an
        /// interrogation string with a trailing carriage return; listeners get the same
        /// loadedSettings tag as after a file load.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.parity = Settings.SerialParity.None;
            settings.wordLength = 8;
            settings.stopBits = 1;
            settings.serialMode = Settings.SerialMode.RS232;
            settings.mode = 0;
            settings.headingOffset = 0.0f;
            settings.pitchOffset = 0.0f;
            settings.rollOffset = 0.0f;
            settings.inertialMode = true;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;
            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = true;
            settings.ahrsAutoIntervalMs = 1000;
            settings.ahrsInterrogationStr = "#o\r";

            if (!connected)
            {
                settings.ahrsOutputStrCount = outputString.Length-1;
            }

            if (NewInfoReceived != null)
            {
                NewInfoReceived(DataType.loadedSettings);
            }
        }
    }
}
