/*
 * Drives an acoustic ranging device with an orientation sensor over a packet link. Public methods
 * build command payloads and send them with SendMsg. Replies arrive through the ReplyReceived
 * event in ISA500ReplyReceived, which decodes each payload into the shared status, settings,
 * echoData and EchoWaveform objects and then raises NewInfoReceived with the kind of data it
 * refreshed. Settings are read back from the device, encoded by SetSettings, or filled locally
 * from a config file or fixed defaults; the local paths raise loadedSettings. Waveform capture is
 * a request loop that GetWaveForm must start, and AddToLog appends the latest status and an
 * optional GPS fix to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Comms;
using Comms.Packet;
using GARVOTOR.core;

namespace GARVOTOR.Devices
{
    public class ISA500Device : GarvotorDevice
    {
        /// <summary>
        /// Command codes carried in the packet header. Each request casts one to int for SendMsg,
        /// and the reply handler casts the header's command back to this enum to choose how to
        /// decode the payload.
        /// </summary>
        private enum Command
        {
            getVersion = 2,
            getStatus = 10,
            getImuData = 11,
            getSettings = 12,
            setSettings = 13,
            getImuCal = 14,
            setGyroBias = 15,
            setAccelBias = 16,
            setMagBias = 17,
            autoAccelBias = 18,
            autoGyroBias = 19,
            ping = 20,
            getEchoData = 21,
            getWaveform = 22,
            setAnalogueOutDac = 23,
            setTvgDac = 24,
            testPing = 25,
            testUart = 26
        }

        // define data types returned by device
        public enum DataType
        {
            /// <summary>
            /// Reported for replies that carry nothing decoded: acknowledgements, commands without
            /// a decoding case, failed length checks and intermediate waveform batches.
            /// </summary>
            undefined = 0,
            /// <summary>
            /// Raised only by LoadSettingFromFile and LoadDefaultSettings, never by a device reply,
            /// so listeners can tell a local load from settings read back from the device.
            /// </summary>
            loadedSettings = 1,
            status = 2,
            imuData = 3,
            imuCal = 4,
            settings = 5,
            echoData = 6,
            waveForm = 7,
            descriptor = 8
        }

        /// <summary>
        /// The numeric value of each mode is sent as the first payload byte of setAnalogueOutDac,
        /// and SetAnalogueOutDac also uses the mode to pick its scaling.
        /// </summary>
        public enum DacMode
        {
            dac0to5v5 = 0, //0-5.5v
            dac0to11v = 1, //0-11v
            dac4to20ma = 5, //4-20ma
            dac0to20ma = 6, //0-20ma
            dac0to24ma = 7, //0-24ma
            dacoff = 8,
        };

        public class PingResult
        {
            public float echoTotalTof;
            public float echoTotalDistance;

            public PingResult()
            {
            }
        }

        /// <summary>
        /// Updated in place by each status reply. The instance is created once in Initialise, so
        /// code holding a reference to it sees new values without re-reading the property.
        /// </summary>
        public class Status
        {
            /// <summary>
            /// Set from bit 0 of the first status byte; echoValid comes from bit 1 of the same
            /// byte.
            /// </summary>
            public bool newEchoData;
            public bool echoValid;
            public int echoCount;
            public float echoTotalTof;
            public float echoTotalDistance;
            public float echoCorrolation;
            public float echoEnergy;
            public float temperature;
            public float power12V;
            public bool triggerInputLevel;
            public bool usbCableConnected;
            /// <summary>
            /// The orientation fields are zeroed after decoding when the config bit says no IMU is
            /// fitted.
            /// </summary>
            public float pitch;
            public float roll;
            public float heading;
            public float q0;
            public float q1;
            public float q2;
            public float q3;

            public Status()
            {
            }
        }

        /// <summary>
        /// One object shared by the settings reply decoder, SetSettings, SaveSettingToFile and both
        /// local loaders. The decoder and SetSettings walk the fields in wire order, so reordering
        /// either one shifts every later field.
        /// </summary>
        public class Settings
        {
            public int baudrate;

            public enum SerialParity
            {
                none = 0,
                odd = 1,
                even = 2,
                mark = 3,
                space = 4
            };

            public SerialParity parity;
            public int wordLength;
            public int stopBits;

            public enum SerialMode
            {
                RS232 = 0,
                RS485 = 1,
                RS485Term = 2
            };

            public SerialMode serialMode;

            //acoustic
            public float speedOfSound;
            public float minRange;
            public float maxRange;
            public float distanceOffset;
            public int frequency;
            public int txPulseWidthUs;
            public int txPulseAmplitude;

            public enum EchoAnalyseMode
            {
                first = 0,
                strongest = 1
            }

            public EchoAnalyseMode echoAnalyseMode;
            public float correlationThreasholdLow;
            public float correlationThreasholdHigh;
            //ahrs
            public float headingOffset;
            public float pitchOffset;
            public float rollOffset;
            public bool useTiltCorrection;
            public bool orientationHorizontal;
            public bool orientationInverted;
            //user interface
            public bool useMaxValueOnMissedPing;
            public bool pingUseTrigger;
            public bool pingTriggerEdge;
            public bool pingUseAutoInterval;
            public bool pingUseString;
            public int pingAutoIntervalMs;
            public string pingInterrogationStr;
            public bool ahrsUseTrigger;
            public bool ahrsTriggerEdge;
            public bool ahrsUseAutoInterval;
            public bool ahrsUseString;
            public int ahrsAutoIntervalMs;
            public string ahrsInterrogationStr;
            /// <summary>
            /// Default id 1 matches the second entry of outputString. The two counts come from the
            /// settings reply, or from the local table sizes when settings are loaded while
            /// disconnected.
            /// </summary>
            public int pingOutputStr;
            public int pingOutputStrCount;
            public int ahrsOutputStr;
            public int ahrsOutputStrCount;
            //analogue
            public enum AnalogueMode
            {
                off = 0,
                voltage = 1,
                current = 2
            }

            public AnalogueMode aOutMode;
            public float aOutMinRange;
            public float aOutMaxRange;
            public float aOutMinVal;
            public float aOutMaxVal;

            /// <summary>
            /// Both interrogation strings start empty rather than null, so escaping them in
            /// SaveSettingToFile works before any settings have been read.
            /// </summary>
            public Settings()
            {
                pingInterrogationStr = "";
                ahrsInterrogationStr = "";
            }
        }

        /// <summary>
        /// Holds one entry per echo in an echo-data reply; each reply replaces the whole array.
        /// </summary>
        public class EchoData
        {
            public float echoTotalTof;
            public float correlation;
            public float signalEnergy;

            public EchoData()
            {
            }
        }

        /// <summary>
        /// A waveform sample: X is the absolute sample index (batch start plus position in the
        /// batch) and Y is the signed 16-bit sample value.
        /// </summary>
        public class Point
        {
            public int X { get; set; }
            public short Y { get; set; }

            public Point()
            {
            }
        }

        public delegate void NewInfoReceivedDelegate(DataType dataType);

        /// <summary>
        /// Raised at the end of every reply that passes the bootloader and pid checks, and after
        /// each local settings load. Listeners switch on the DataType to learn which object
        /// changed.
        /// </summary>
        public event NewInfoReceivedDelegate NewInfoReceived;

        public delegate void CmdFailedDelegate();

        public event CmdFailedDelegate CmdFailed;

        public PingResult pingResult { get; private set; }
        public Status status { get; private set; }
        public Settings settings { get; private set; }
        /// <summary>
        /// Starts as an empty array, so readers can check its Length before any echo reply arrives.
        /// </summary>
        public EchoData[] echoData { get; private set; }
        /// <summary>
        /// Null until GetWaveForm creates it. The waveform reply handler appends to it, so
        /// GetWaveForm must run before any waveform reply is handled.
        /// </summary>
        public List<Point> EchoWaveform;
        public GPS gps { get; set; }
        /// <summary>
        /// Recomputed from config on every accepted reply. It decides whether orientation is kept
        /// in status and whether the CSV log has heading, pitch and roll columns.
        /// </summary>
        public bool HasImuSensor { get; private set; }

        public Ahrs ahrs;
        public bool logInitialised;
        private string logPath;
        /// <summary>
        /// Set by NewLog so that the next AddToLog builds the folder, the file name and the header
        /// before writing.
        /// </summary>
        private bool newLog;
        /// <summary>
        /// A fixed en-GB culture makes the CSV use a point as the decimal separator on any machine
        /// locale, so the comma column separator stays unambiguous.
        /// </summary>
        private CultureInfo culture;
        /// <summary>
        /// Polls with the getStatus command code; the reply handler tells it each time a status
        /// reply is decoded.
        /// </summary>
        public AutoPoller statusPoller;

        /// <summary>
        /// Labels for the ping output string ids, where the position is the id: entry 0 means no
        /// string output and default id 1 is the second entry. The table has 22 entries, so the
        /// count used when disconnected is 21.
        /// </summary>
        public string[] outputString
        {
            get;
            private set;
        } = new string[]
        {
            "No string output",
            "Nordwave Acoustics -> distance, temperature",
            "Nordwave Acoustics -> distance, energy, correlation, temperature",
            "Nordwave Acoustics -> temperature, multi echo output",
            "Nordwave Acoustics -> temperature, multi echo output with energy and correlation",
            "Tritech 3P3 -> 000.000m",
            "Tritech 2P3 -> 00.000m",
            "Tritech 3P2 -> 000.00m",
            "Tritech mulitdrop -> x000.000m",
            "Benthos -> R00.00",
            "Valeport -> $PRVAT",
            "NMEA $SDDBT, meters only",
            "Tritech PA500 Bathy mode",
            "Teledyne PSA 900",
            "Ulvertech Bathy",
            "Nordwave Acoustics -> time, temperature",
            "Nordwave Acoustics -> time, energy, correlation, temperature",
            "Nordwave Acoustics -> temperature, multi echo (time)",
            "Nordwave Acoustics -> temperature, multi echo (time) with energy and correlation",
            "NMEA $SDDBT",
            "NMEA $SDDPT",
            "NMEA $GPSSS"
        };

        /// <summary>
        /// Labels for the AHRS output string ids, indexed the same way. Its five entries give a
        /// disconnected count of 4.
        /// </summary>
        public string[] ahrsOutputString
        {
            get;
            private set;
        } = new string[]
        {
            "No string output",
            "Nordwave Acoustics -> heading, pitch, roll",
            "Nordwave Acoustics -> quaternion",
            "TCM2 -> compass, pitch, roll",
            "Nordwave Acoustics -> accelerometer, gyro, magnetometer",
        };

        public ISA500Device(uint dstAddress = uint.MaxValue)
            : base(dstAddress)
        {
            Initialise();
        }

        public ISA500Device(GarvotorDevice device)
            : base(device)
        {
            Initialise();
        }

        /// <summary>
        /// Called from both constructors. It creates the shared data objects, passes the IMU
        /// command codes to the Ahrs helper, subscribes the reply and timeout handlers, and starts
        /// HasImuSensor as true until a reply's config says otherwise.
        /// </summary>
        private void Initialise()
        {
            newLog = false;
            logInitialised = false;
            culture = new CultureInfo("en-GB");
            pingResult = new PingResult();
            status = new Status();
            settings = new Settings();
            echoData = new EchoData[0];
            ahrs = new Ahrs(this, (int)Command.getImuData, (int)Command.getImuCal, (int)Command.setGyroBias,
                (int)Command.setAccelBias, (int)Command.setMagBias, (int)Command.autoAccelBias, (int)Command.autoGyroBias);
            ReplyReceived += ISA500ReplyReceived;
            ReplyTimeOut += ISA500ReplyTimeOut;
            HasImuSensor = true;
            statusPoller = new AutoPoller(this, (int)Command.getStatus);
        }

        /// <summary>
        /// Only a timed-out setSettings is reported; timeouts for every other command are ignored
        /// here.
        /// </summary>
        private void ISA500ReplyTimeOut(Ipacket packetx, int timeout)
        {
            PacketV1 packet = (PacketV1)packetx;
            if (packet.header.command == (int)Command.setSettings)
            {
                Log.AddLine("Warning: settings failed to update");
            }

        }

        /// <summary>
        /// Decodes one reply. It returns early in bootloader mode or for another product id.
        /// Otherwise it passes the packet to Ahrs, refreshes HasImuSensor, decodes the payload by
        /// command into the shared objects, and finally raises NewInfoReceived with the DataType,
        /// which stays undefined when nothing was decoded.
        /// </summary>
        private void ISA500ReplyReceived(Ipacket packetx)
        {
            if (mode == DeviceMode.Bootloader)
                return;

            PacketV1 packet = (PacketV1)packetx;
            Command cmd = (Command)packet.header.command;
            DataType dataType = DataType.undefined;
            // Running read position in the payload. Every Get call and every index++ advances it,
            // so the statements below must stay in wire order.
            int index = 0;
            if (pid != DevicePid.ISA500)
                return;
            // Every accepted reply goes to Ahrs before the switch below, including replies to
            // non-IMU commands.
            ahrs.ProcessReply(packet.header.command, packet.payload);

            // Tests bit 1 of the config value: config 0x03 gives true and config 0x01 gives false.
            HasImuSensor = (config & 0x02) == 0x02;

            switch (cmd)
            {
                case Command.getVersion:
                    dataType = DataType.descriptor;
                    break;
                case Command.getStatus:
                    // If the length check fails, the status object keeps its previous values, the
                    // poller is not notified, and the event still fires with undefined.
                    if (PayloadLengthWrong(packet, 55))
                    {
                        Log.AddLine("Failed to read status, firmware version " + FirmwareVersionToString() +
                                    " is not compatabled with this software version");
                        break;
                    }
                    // Both flags are cleared first, so a reply with a bit unset turns the flag off
                    // instead of keeping the previous value.
                    status.newEchoData = false;
                    status.echoValid = false;
                    if ((packet.payload[index] & 0x01) == 0x01)
                        status.newEchoData = true;
                    if ((packet.payload[index] & 0x02) == 0x02)
                        status.echoValid = true;
                    index++;
                    // The echo count is a single byte, so it ranges from 0 to 255.
                    status.echoCount = packet.payload[index++];
                    // If each float takes four bytes, the fields read here add up to the 55 bytes
                    // checked above: two bytes, six floats, one flag byte and seven floats.
                    status.echoTotalTof = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.echoTotalDistance = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.echoCorrolation = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.echoEnergy = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.temperature = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.power12V = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.triggerInputLevel = false;
                    status.usbCableConnected = false;
                    if ((packet.payload[index] & 0x01) == 0x01)
                        status.triggerInputLevel = true;
                    if ((packet.payload[index] & 0x02) == 0x02)
                        status.usbCableConnected = true;
                    index++;
                    status.pitch = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.roll = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.heading = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.q0 = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.q1 = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.q2 = CommsMgr.GetfloatValue(packet.payload, ref index);
                    status.q3 = CommsMgr.GetfloatValue(packet.payload, ref index);
                    // Ahrs receives the decoded orientation before the zeroing below, so it gets
                    // the device values even when no IMU is reported.
                    ahrs.SetImu(status.heading, status.pitch, status.roll, status.q0, status.q1, status.q2, status.q3);
                    if (!HasImuSensor)
                    {
                        status.pitch = 0;
                        status.roll = 0;
                        status.heading = 0;
                        status.q0 = 0;
                        status.q1 = 0;
                        status.q2 = 0;
                        status.q3 = 0;
                    }
                    dataType = DataType.status;
                    // The poller is told only after a successfully decoded status reply.
                    statusPoller.ReplyReceived();
                    break;
                case Command.getImuData:
                    dataType = DataType.imuData;
                    break;
                case Command.getSettings:
                    // With four-byte floats and 32-bit values, the fields below total 127 bytes:
                    // 32 up to the echo mode, 20 for five floats, three flag bytes, a 25-byte ping
                    // block (interval, length byte, 20 text bytes), one AHRS flag byte, a 25-byte
                    // AHRS block, four output bytes, the mode byte and 16 bytes of floats.
                    if (PayloadLengthWrong(packet, 127))
                    {
                        Log.AddLine("Failed to read settings, firmware version " + FirmwareVersionToString() +
                                    " is not compatabled with this software version");
                        break;
                    }
                    settings.baudrate = CommsMgr.Get32BitValue(packet.payload, ref index);
                    settings.parity = (Settings.SerialParity)packet.payload[index++];
                    settings.wordLength = packet.payload[index++];
                    settings.stopBits = packet.payload[index++];
                    settings.serialMode = (Settings.SerialMode)packet.payload[index++];
                    settings.speedOfSound = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.minRange = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.maxRange = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.distanceOffset = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.frequency = CommsMgr.Get32BitValue(packet.payload, ref index);
                    settings.txPulseWidthUs = CommsMgr.Get16BitValue(packet.payload, ref index);
                    settings.txPulseAmplitude = packet.payload[index++];
                    settings.echoAnalyseMode = (Settings.EchoAnalyseMode)packet.payload[index++];
                    settings.correlationThreasholdLow = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.correlationThreasholdHigh = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.headingOffset = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.pitchOffset = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.rollOffset = CommsMgr.GetfloatValue(packet.payload, ref index);
                    // One byte packs three orientation flags in bits 0 to 2. For example, 0x05
                    // sets tilt correction and inverted but not horizontal.
                    settings.useTiltCorrection = (packet.payload[index] & 0x01) == 0x01;
                    settings.orientationHorizontal = (packet.payload[index] & 0x02) == 0x02;
                    settings.orientationInverted = (packet.payload[index] & 0x04) == 0x04;
                    index++;
                    settings.useMaxValueOnMissedPing = false;
                    // Any non-zero byte counts as true here, unlike the bit-tested flag bytes.
                    if (packet.payload[index++] != 0)
                        settings.useMaxValueOnMissedPing = true;

                    settings.pingUseTrigger = (packet.payload[index] & 0x01) == 0x01;
                    settings.pingTriggerEdge = (packet.payload[index] & 0x02) == 0x02;
                    settings.pingUseAutoInterval = (packet.payload[index] & 0x04) == 0x04;
                    settings.pingUseString = (packet.payload[index] & 0x08) == 0x08;
                    index++;
                    settings.pingAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref index);
                    // A length byte comes before a fixed 20-byte text field. Only strLen bytes are
                    // decoded, then index skips the whole field so later fields keep their
                    // offsets. For example, length 3 with text "#p\r" decodes three bytes and
                    // moves index 20 past the start of the text.
                    Int32 strLen = packet.payload[index++];
                    settings.pingInterrogationStr = Encoding.UTF8.GetString(packet.payload, index, strLen);
                    index += 20;
                    settings.ahrsUseTrigger = (packet.payload[index] & 0x01) == 0x01;
                    settings.ahrsTriggerEdge = (packet.payload[index] & 0x02) == 0x02;
                    settings.ahrsUseAutoInterval = (packet.payload[index] & 0x04) == 0x04;
                    settings.ahrsUseString = (packet.payload[index] & 0x08) == 0x08;
                    index++;
                    settings.ahrsAutoIntervalMs = CommsMgr.Get32BitValue(packet.payload, ref index);
                    strLen = packet.payload[index++];
                    settings.ahrsInterrogationStr = Encoding.UTF8.GetString(packet.payload, index, strLen);
                    index += 20;
                    // The output string counts are read from the device here; the local loaders
                    // set them only when disconnected.
                    settings.pingOutputStr = packet.payload[index++];
                    settings.pingOutputStrCount = packet.payload[index++];
                    settings.ahrsOutputStr = packet.payload[index++];
                    settings.ahrsOutputStrCount = packet.payload[index++];
                    settings.aOutMode = (Settings.AnalogueMode)packet.payload[index++];
                    settings.aOutMinRange = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.aOutMaxRange = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.aOutMinVal = CommsMgr.GetfloatValue(packet.payload, ref index);
                    settings.aOutMaxVal = CommsMgr.GetfloatValue(packet.payload, ref index);
                    dataType = DataType.settings;
                    break;
                case Command.setSettings:
                    // This is only an acknowledgement and the settings are not re-read; call
                    // GetSettings to see the values the device now holds.
                    Log.AddLine("Settings updated");
                    break;
                case Command.getImuCal:
                    dataType = DataType.imuCal;
                    break;
                case Command.getEchoData:
                    // Needs at least the count byte. Each echo then takes three floats, in the
                    // order time of flight, correlation, energy.
                    if (!PayloadTooShort(packet, 1))
                    {
                        Int32 echoCount = packet.payload[index++];
                        // The array is replaced rather than refilled, so a reply with count 0
                        // leaves an empty array.
                        echoData = new EchoData[echoCount];
                        for (Int32 n = 0; n < echoCount; n++)
                        {
                            echoData[n] = new EchoData();
                            echoData[n].echoTotalTof = CommsMgr.GetfloatValue(packet.payload, ref index);
                            echoData[n].correlation = CommsMgr.GetfloatValue(packet.payload, ref index);
                            echoData[n].signalEnergy = CommsMgr.GetfloatValue(packet.payload, ref index);
                        }
                        dataType = DataType.echoData;
                    }
                    break;
                case Command.getWaveform:
                    // The first four bytes are the batch start index and the rest are 16-bit
                    // samples, so a reply of four bytes or fewer marks the end of the waveform.
                    // Only that final reply raises waveForm; intermediate batches raise undefined.
                    if (packet.payload.Length > 4)
                    {
                        Int32 startIndex = CommsMgr.Get32BitValue(packet.payload, ref index);
                        // For example, a 204-byte payload holds (204 - 4) / 2 = 100 samples with X
                        // values from startIndex to startIndex + 99. Integer division ignores an
                        // odd trailing byte.
                        Int32 numSamples = (packet.payload.Length - 4) / 2;
                        for (Int32 n = 0; n < numSamples; n++)
                        {
                            EchoWaveform.Add(new Point()
                            {
                                X = startIndex + n,
                                Y = (Int16)CommsMgr.Get16BitValue(packet.payload, ref index)
                            });
                        }
                        // The next request carries the total number of samples received so far as
                        // a little-endian 16-bit value. For example, 300 becomes the bytes 0x2C,
                        // 0x01. Only the low 16 bits of the count are sent.
                        Byte[] continuePayload = new Byte[2] { (Byte)EchoWaveform.Count, (Byte)(EchoWaveform.Count >> 8) };
                        // send poll again for next batch of samples
                        SendMsg((Int32)Command.getWaveform, 1000, continuePayload);
                    }
                    else
                        dataType = DataType.waveForm;
                    break;
                // These acknowledgements need no decoding here; the packet has already been passed
                // to Ahrs above.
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
                case Command.ping:
                    break;
                default:
                    break;
            }
            // Raised for every reply that reached the switch, including failed decodes, so
            // handlers see undefined for those.
            if (NewInfoReceived != null)
                NewInfoReceived(dataType);
        }

        /// <summary>
        /// Arms a fresh log: the next AddToLog builds a per-device folder and a timestamped file
        /// under path. A blank path is ignored and the old log is kept.
        /// </summary>
        public void NewLog(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            this.logPath = path;
            newLog = true;
            logInitialised = true;
        }

        /// <summary>
        /// Continues an existing file. The path is used as the full file name, no header is
        /// written, and AddToLog writes nothing unless that file already exists.
        /// </summary>
        public void SetLogFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            this.logPath = path;
            newLog = false;
            logInitialised = true;
        }

        /// <summary>
        /// Appends one CSV row from the current status. The first call after NewLog first rewrites
        /// logPath to folder, address and timestamped file name and writes the header, so later
        /// calls append to that same file.
        /// </summary>
        public void AddToLog()
        {
            if (newLog)
            {
                newLog = false;
                // logPath is overwritten here, so the folder and file name are derived only once
                // per NewLog.
                logPath = logPath + @"\" + AddressToString();
                if (!Directory.Exists(logPath))
                    Directory.CreateDirectory(logPath);

                // The file name is built from the UTC time to the second, so two logs started in
                // the same second share a name and WriteAllText replaces the first file.
                logPath = logPath + @"\" + DateTime.UtcNow.ToString("dd_MM_yy-H_mm_ss") + ".csv";
                string header = "Date, Time, Temperature (celsius), Distance (meters), Correlation, Energy";
                // The header columns must match the row built below: heading, pitch and roll
                // appear only while HasImuSensor is true.
                if (HasImuSensor)
                    header += ", Heading, Pitch, Roll";
                header += ", Longitude, Latitude, Altitude (meters)\r\n";
                File.WriteAllText(logPath, header);
            }
            // Skips writing when the path was set by SetLogFile to a file that does not exist, or
            // when no log was ever set up and logPath is still null.
            if (File.Exists(logPath))
            {
                // Distance is written as half of echoTotalDistance, so 10.0 is logged as 5.000.
                // Date and time use fixed formats under the en-GB culture.
                string newLine = string.Format(culture, "{0:dd/MM/yy}, {1:H:mm:ss}, {2:0.0}, {3:0.000}, {4:0.000}, {5:0.000}", DateTime.UtcNow, DateTime.UtcNow, status.temperature, status.echoTotalDistance / 2d, status.echoCorrolation, status.echoEnergy);
                if (HasImuSensor)
                    newLine += string.Format(culture, ", {0:0.0}, {1:0.0}, {2:0.0}", status.heading, status.pitch, status.roll);
                // With no GPS object or with an invalid fix, zeros fill the position columns so
                // every row has the same number of columns.
                if (gps != null && gps.fixQuality != GPS.FixQuality.Invalid)
                {
                    newLine += string.Format(culture, ", {0:0.000000}, {1:0.000000}, {2:0.000}\r\n", gps.Longitude, gps.Latitude, gps.MSLAltitude);
                }
                else
                    newLine += ", 0.000000, 0.000000, 0.000\r\n";

                File.AppendAllText(logPath, newLine);
            }
        }

        /// <summary>
        /// The reply is decoded by the getStatus case; statusPoller sends the same command.
        /// </summary>
        public void GetStatus()
        {
            SendMsg((int)Command.getStatus, stdTimeout, null);
        }

        /// <summary>
        /// The reply overwrites the shared settings object in place and raises settings.
        /// </summary>
        public void GetSettings()
        {
            SendMsg((int)Command.getSettings, stdTimeout, null);
        }

        /// <summary>
        /// Encodes the given settings in wire order into a 1024-byte buffer, trims the buffer to
        /// the bytes written, and sends it.
        /// </summary>
        public void SetSettings(Settings settings, bool confirm = true)
        {
            int index = 0;
            byte[] payload = new byte[1024];
            CommsMgr.Pack32BitValue(settings.baudrate, payload, ref index);
            payload[index++] = (byte)settings.parity;
            payload[index++] = (byte)settings.wordLength;
            payload[index++] = (byte)settings.stopBits;
            payload[index++] = (byte)settings.serialMode;
            CommsMgr.PackFloat(settings.speedOfSound, payload, ref index);
            CommsMgr.PackFloat(settings.minRange, payload, ref index);
            CommsMgr.PackFloat(settings.maxRange, payload, ref index);
            CommsMgr.PackFloat(settings.distanceOffset, payload, ref index);
            CommsMgr.Pack32BitValue(settings.frequency, payload, ref index);
            CommsMgr.Pack16BitValue(settings.txPulseWidthUs, payload, ref index);
            payload[index++] = (byte)settings.txPulseAmplitude;
            payload[index++] = (byte)settings.echoAnalyseMode;
            CommsMgr.PackFloat(settings.correlationThreasholdLow, payload, ref index);
            CommsMgr.PackFloat(settings.correlationThreasholdHigh, payload, ref index);
            CommsMgr.PackFloat(settings.headingOffset, payload, ref index);
            CommsMgr.PackFloat(settings.pitchOffset, payload, ref index);
            CommsMgr.PackFloat(settings.rollOffset, payload, ref index);
            // Each flag byte starts at zero and ORs in one bit per flag, matching the masks the
            // reply decoder tests.
            payload[index] = 0x00;
            if (settings.useTiltCorrection)
                payload[index] |= 0x01;
            if (settings.orientationHorizontal)
                payload[index] |= 0x02;
            if (settings.orientationInverted)
                payload[index] |= 0x04;
            index++;

            payload[index] = 0x00;
            // Written as 0 or 1; the decoder treats any non-zero byte as true.
            if (settings.useMaxValueOnMissedPing)
                payload[index] = 0x01;
            index++;

            payload[index] = 0x00;
            if (settings.pingUseTrigger)
                payload[index] |= 0x01;
            if (settings.pingTriggerEdge)
                payload[index] |= 0x02;
            if (settings.pingUseAutoInterval)
                payload[index] |= 0x04;
            if (settings.pingUseString)
                payload[index] |= 0x08;
            index++;
            CommsMgr.Pack32BitValue(settings.pingAutoIntervalMs, payload, ref index);
            // The string takes its full 20-byte field so the following flags land at the same
            // offsets the settings reply uses.
            CommsMgr.PackString(settings.pingInterrogationStr, 20, payload, ref index);

            payload[index] = 0x00;
            if (settings.ahrsUseTrigger)
                payload[index] |= 0x01;
            if (settings.ahrsTriggerEdge)
                payload[index] |= 0x02;
            if (settings.ahrsUseAutoInterval)
                payload[index] |= 0x04;
            if (settings.ahrsUseString)
                payload[index] |= 0x08;
            index++;
            CommsMgr.Pack32BitValue(settings.ahrsAutoIntervalMs, payload, ref index);
            CommsMgr.PackString(settings.ahrsInterrogationStr, 20, payload, ref index);

            // Only the two output string ids are sent; the count fields read from the device are
            // not part of this payload.
            payload[index++] = (byte)settings.pingOutputStr;
            payload[index++] = (byte)settings.ahrsOutputStr;

            payload[index++] = (byte)settings.aOutMode;
            CommsMgr.PackFloat(settings.aOutMinRange, payload, ref index);
            CommsMgr.PackFloat(settings.aOutMaxRange, payload, ref index);
            CommsMgr.PackFloat(settings.aOutMinVal, payload, ref index);
            CommsMgr.PackFloat(settings.aOutMaxVal, payload, ref index);

            // Trims the buffer to the bytes actually packed, so the device receives no trailing
            // zeros.
            Array.Resize(ref payload, index);
            // confirm changes only the timeout passed to SendMsg: stdTimeout when true, zero when
            // false.
            if (confirm)
                SendMsg((int)Command.setSettings, stdTimeout, payload);
            else
                SendMsg((int)Command.setSettings, 0, payload);
        }

        /// <summary>
        /// Ping and TestPing wait 1500 ms instead of stdTimeout; the ping reply is not decoded
        /// here.
        /// </summary>
        public void Ping()
        {
            SendMsg((int)Command.ping, 1500, null);
        }

        public void TestPing()
        {
            SendMsg((int)Command.testPing, 1500, null);
        }

        public void TestUart()
        {
            SendMsg((int)Command.testUart, stdTimeout, null);
        }

        public void GetEchoData()
        {
            SendMsg((int)Command.getEchoData, stdTimeout, null);
        }

        /// <summary>
        /// Sends a two-byte payload that holds the value as a 16-bit field, with a zero timeout.
        /// </summary>
        public void SetTvgDac(int value)
        {
            int index = 0;
            byte[] payload = new byte[2];
            CommsMgr.Pack16BitValue(value, payload, ref index);
            SendMsg((int)Command.setTvgDac, 0, payload);
        }

        /// <summary>
        /// Converts a physical output value into a 16-bit DAC count for the chosen mode, then sends
        /// the mode byte followed by the count.
        /// </summary>
        public void SetAnalogueOutDac(DacMode mode, double value)
        {
            int index = 0;
            byte[] payload = new byte[3];
            payload[index++] = (byte)mode;
            double scale = 1;
            double offset = 0;
            switch (mode)
            {
                case DacMode.dac0to11v:
                    scale = 11d / 65535;
                    break;
                case DacMode.dac0to5v5:
                    scale = 5.5d / 65535;
                    break;
                case DacMode.dac4to20ma:
                    offset = 4;
                    scale = 16d / 65535;
                    break;
                case DacMode.dac0to20ma:
                    scale = 20d / 65535;
                    break;
                case DacMode.dac0to24ma:
                    scale = 24d / 65535;
                    break;
            }
            // Round to the nearest DAC step; e.g. 2.75 in dac0to5v5 mode gives 2.75 / (5.5 /
            // 65535) + 0.5 = 32768. In dac4to20ma mode the range starts at 4 mA, so 12 mA also
            // gives 32768. Modes without a case keep a scale of 1, so the value is sent as raw
            // counts.
            int dacValue = (int)(((value - offset) / scale) + 0.5);
            // Values above the range are clamped to full scale. For example, 6 V in dac0to5v5 mode
            // gives 71493 and is sent as 65535.
            if (dacValue > 65535) dacValue = 65535;
            CommsMgr.Pack16BitValue(dacValue, payload, ref index);
            SendMsg((int)Command.setAnalogueOutDac, 0, payload);
        }

        /// <summary>
        /// Starts a waveform capture. A fresh list replaces any earlier samples, and this request
        /// from sample 0 is followed by repeat requests from the reply handler until an empty batch
        /// arrives.
        /// </summary>
        public void GetWaveForm()
        {
            EchoWaveform = new List<Point>();
            byte[] payload = new byte[2] { 0, 0 };
            SendMsg((int)Command.getWaveform, 1000, payload);
        }

        /// <summary>
        /// Writes the given settings, not the shared object, under the sections and keys that
        /// LoadSettingFromFile reads back. The serial number and firmware version go in an info
        /// section that the loader does not read.
        /// </summary>
        public void SaveSettingToFile(string fileName, Settings current)
        {
            ConfigFile config = new ConfigFile();
            config.Add("info", "serial number", AddressToString(), true);
            config.Add("info", "firmware version", FirmwareVersionToString(), true);
            config.Add("comms", "baudrate", current.baudrate, true);
            config.Add("comms", "parity", current.parity.ToString(), true);
            config.Add("comms", "data bits", current.wordLength, true);
            config.Add("comms", "stop bits", current.stopBits, true);
            config.Add("comms", "serial mode", current.serialMode.ToString(), true);
            config.Add("acoustic", "speed of sound", current.speedOfSound, true);
            config.Add("acoustic", "min range", current.minRange, true);
            config.Add("acoustic", "max range", current.maxRange, true);
            config.Add("acoustic", "distance offset", current.distanceOffset, true);
            config.Add("acoustic", "frequency", current.frequency, true);
            config.Add("acoustic", "tx pulse width us", current.txPulseWidthUs, true);
            config.Add("acoustic", "tx pulse amplitude", current.txPulseAmplitude, true);
            config.Add("acoustic", "echo analyse mode", current.echoAnalyseMode.ToString(), true);
            config.Add("acoustic advanced", "correlation threashold low", current.correlationThreasholdLow, true);
            config.Add("acoustic advanced", "correlation threashold high", current.correlationThreasholdHigh, true);
            config.Add("acoustic advanced", "use tilt correction", current.useTiltCorrection, true);
            config.Add("altitude", "use max value for missed ping", current.useMaxValueOnMissedPing, true);
            config.Add("altitude", "output string id", current.pingOutputStr, true);
            config.Add("altitude", "enable trigger input", current.pingUseTrigger, true);
            config.Add("altitude", "trigger edge rising", current.pingTriggerEdge, true);
            config.Add("altitude", "enable autonomos output", current.pingUseAutoInterval, true);
            config.Add("altitude", "autonomos output rate", current.pingAutoIntervalMs, true);
            config.Add("altitude", "enable interrogation string", current.pingUseString, true);
            // Escaping keeps control characters such as a carriage return readable in the file,
            // and the loader unescapes them, so "#p\r" round-trips through "#p%0D".
            config.Add("altitude", "interrogation string", Uri.EscapeUriString(current.pingInterrogationStr), true);
            config.Add("ahrs", "heading offset", current.headingOffset, true);
            config.Add("ahrs", "pitch offset", current.pitchOffset, true);
            config.Add("ahrs", "roll offset", current.rollOffset, true);
            config.Add("ahrs", "horizontal", current.orientationHorizontal, true);
            config.Add("ahrs", "inverted", current.orientationInverted, true);
            config.Add("ahrs", "output string id", current.ahrsOutputStr, true);
            config.Add("ahrs", "enable trigger input", current.ahrsUseTrigger, true);
            config.Add("ahrs", "trigger edge rising", current.ahrsTriggerEdge, true);
            config.Add("ahrs", "enable autonomos output", current.ahrsUseAutoInterval, true);
            config.Add("ahrs", "autonomos output rate", current.ahrsAutoIntervalMs, true);
            config.Add("ahrs", "enable interrogation string", current.ahrsUseString, true);
            config.Add("ahrs", "interrogation string", Uri.EscapeUriString(current.ahrsInterrogationStr), true);
            config.Add("analogue", "mode", current.aOutMode.ToString(), true);
            config.Add("analogue", "min range", current.aOutMinRange, true);
            config.Add("analogue", "max range", current.aOutMaxRange, true);
            config.Add("analogue", "min", current.aOutMinVal, true);
            config.Add("analogue", "max", current.aOutMaxVal, true);
            // The device name and version 1.0 passed here must match what LoadSettingFromFile
            // checks.
            config.Save(fileName, "ISA500", 1.0);
        }

        /// <summary>
        /// Maps a saved enum name back to its number and returns 0 for any name the enum lacks. The
        /// check is case-sensitive, so "rs485" gives 0, and a numeric string such as "1" is not a
        /// name, so it also gives 0.
        /// </summary>
        private int GetEnumValue(Type enumType, string str)
        {
            if (!Enum.IsDefined(enumType, str))
                return 0;
            return Convert.ToInt32(Enum.Parse(enumType, str));
        }
        /// <summary>
        /// Reads a settings file into the shared settings object without sending anything to the
        /// device. A missing key falls back to the default given here. A file with the wrong
        /// device, type or version is rejected with a log line and leaves the settings unchanged.
        /// </summary>
        public void LoadSettingFromFile(string fileName)
        {
            ConfigFile config = new ConfigFile();
            if (!config.LoadFromFile(fileName) || config.xmlDevice != "ISA500" ||
                config.xmlType != "settings" || config.xmlVersion != 1.0)
            {
                Log.AddLine("Invalid Settings file");
                return;
            }

            settings.baudrate = config.GetValue("comms", "baudrate", 9600);
            string str = config.GetValue("comms", "parity", Settings.SerialParity.none.ToString());
            settings.parity = (Settings.SerialParity)GetEnumValue(typeof(Settings.SerialParity), str);
            settings.wordLength = config.GetValue("comms", "data bits", 8);
            settings.stopBits = config.GetValue("comms", "stop bits", 1);
            str = config.GetValue("comms", "serial mode", Settings.SerialMode.RS232.ToString());
            settings.serialMode = (Settings.SerialMode)GetEnumValue(typeof(Settings.SerialMode), str);

            settings.speedOfSound = config.GetValue("acoustic", "speed of sound", 1482f);
            settings.minRange = config.GetValue("acoustic", "min range", 0.7f);
            settings.maxRange = config.GetValue("acoustic", "max range", 120f);
            settings.distanceOffset = config.GetValue("acoustic", "distance offset", 0f);
            settings.frequency = config.GetValue("acoustic", "frequency", 500000);
            settings.txPulseWidthUs = config.GetValue("acoustic", "tx pulse width us", 200);
            settings.txPulseAmplitude = config.GetValue("acoustic", "tx pulse amplitude", 80);
            str = config.GetValue("acoustic", "echo analyse mode", Settings.EchoAnalyseMode.strongest.ToString());
            settings.echoAnalyseMode = (Settings.EchoAnalyseMode)GetEnumValue(typeof(Settings.EchoAnalyseMode), str);
            settings.correlationThreasholdLow = config.GetValue("acoustic advanced", "correlation threashold low", 0.4f);
            settings.correlationThreasholdHigh = config.GetValue("acoustic advanced", "correlation threashold high", 0.5f);
            settings.useTiltCorrection = config.GetValue("acoustic advanced", "use tilt correction", false);
            settings.useMaxValueOnMissedPing = config.GetValue("altitude", "use max value for missed ping", false);
            settings.pingOutputStr = config.GetValue("altitude", "output string id", 1);
            settings.pingUseTrigger = config.GetValue("altitude", "enable trigger input", false);
            settings.pingTriggerEdge = config.GetValue("altitude", "trigger edge rising", false);
            settings.pingUseAutoInterval = config.GetValue("altitude", "enable autonomos output", false);
            settings.pingAutoIntervalMs = config.GetValue("altitude", "autonomos output rate", 1000);
            settings.pingUseString = config.GetValue("altitude", "enable interrogation string", false);
            settings.pingInterrogationStr = Uri.UnescapeDataString(config.GetValue("altitude", "interrogation string", "p"));
            settings.headingOffset = config.GetValue("ahrs", "heading offset", 0f);
            settings.pitchOffset = config.GetValue("ahrs", "pitch offset", 0f);
            settings.rollOffset = config.GetValue("ahrs", "roll offset", 0f);
            settings.orientationHorizontal = config.GetValue("ahrs", "horizontal", false);
            settings.orientationInverted = config.GetValue("ahrs", "inverted", false);
            settings.ahrsOutputStr = config.GetValue("ahrs", "output string id", 1);
            settings.ahrsUseTrigger = config.GetValue("ahrs", "enable trigger input", false);
            settings.ahrsTriggerEdge = config.GetValue("ahrs", "trigger edge rising", false);
            settings.ahrsUseAutoInterval = config.GetValue("ahrs", "enable autonomos output", false);
            settings.ahrsAutoIntervalMs = config.GetValue("ahrs", "autonomos output rate", 1000);
            settings.ahrsUseString = config.GetValue("ahrs", "enable interrogation string", false);
            settings.ahrsInterrogationStr = Uri.UnescapeDataString(config.GetValue("ahrs", "interrogation string", "o"));
            str = config.GetValue("analogue", "mode", Settings.AnalogueMode.off.ToString());
            settings.aOutMode = (Settings.AnalogueMode)GetEnumValue(typeof(Settings.AnalogueMode), str);
            settings.aOutMinRange = config.GetValue("analogue", "min range", 0.3f);
            settings.aOutMaxRange = config.GetValue("analogue", "max range", 120f);
            settings.aOutMinVal = config.GetValue("analogue", "min", 0f);
            settings.aOutMaxVal = config.GetValue("analogue", "max", 5f);
            // Only when disconnected are the counts set from the local tables (21 and 4); when
            // connected, the counts from the last settings reply are kept.
            if (!connected)
            {
                settings.pingOutputStrCount = outputString.Length - 1;
                settings.ahrsOutputStrCount = ahrsOutputString.Length - 1;
            }
            // Raises loadedSettings so listeners can refresh; nothing reaches the device until
            // SetSettings is called.
            if (NewInfoReceived != null)
                NewInfoReceived(DataType.loadedSettings);
        }

        /// <summary>
        /// Fills the shared settings object with fixed values. They match the file loader's
        /// missing-key defaults except for the echo analyse mode, the two interrogation strings,
        /// the two use-string flags and the analogue minimum range.
        /// </summary>
        public void LoadDefaultSettings()
        {
            settings.baudrate = 9600;
            settings.parity = Settings.SerialParity.none;
            settings.wordLength = 8;
            settings.stopBits = 1;
            settings.serialMode = Settings.SerialMode.RS232;

            settings.speedOfSound = 1482f;
            settings.minRange = 0.7f;
            settings.maxRange = 120f;
            settings.distanceOffset = 0f;
            settings.frequency = 500000;
            settings.txPulseWidthUs = 200;
            settings.txPulseAmplitude = 80;
            settings.echoAnalyseMode = Settings.EchoAnalyseMode.first;
            settings.correlationThreasholdLow = 0.4f;
            settings.correlationThreasholdHigh = 0.5f;
            settings.headingOffset = 0;
            settings.pitchOffset = 0;
            settings.rollOffset = 0;
            settings.useTiltCorrection = false;
            settings.orientationHorizontal = false;
            settings.orientationInverted = false;
            settings.useMaxValueOnMissedPing = false;
            settings.pingUseTrigger = false;
            settings.pingTriggerEdge = false;
            settings.pingUseAutoInterval = false;
            settings.pingUseString = true;
            settings.pingAutoIntervalMs = 1000;
            settings.pingInterrogationStr = "#p\r";
            settings.ahrsUseTrigger = false;
            settings.ahrsTriggerEdge = false;
            settings.ahrsUseAutoInterval = false;
            settings.ahrsUseString = true;
            settings.ahrsAutoIntervalMs = 1000;
            settings.ahrsInterrogationStr = "#o\r";
            settings.pingOutputStr = 1; // distance, temperature
            settings.ahrsOutputStr = 1;  // heading, pitch, roll
            settings.aOutMode = Settings.AnalogueMode.off;
            settings.aOutMinRange = 0f;
            // The analogue maximum range follows maxRange set above, so this line must stay after
            // that assignment; here it is 120.
            settings.aOutMaxRange = settings.maxRange;
            settings.aOutMinVal = 0f;
            settings.aOutMaxVal = 5f;
            // Same disconnected rule as in LoadSettingFromFile.
            if (!connected)
            {
                settings.pingOutputStrCount = outputString.Length - 1;
                settings.ahrsOutputStrCount = ahrsOutputString.Length - 1;
            }
            if (NewInfoReceived != null)
                NewInfoReceived(DataType.loadedSettings);
        }
    };
}
