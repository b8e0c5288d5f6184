using System;
using System.Globalization;
using System.IO;
using System.Linq;
using GARVOTOR.core;
using GARVOTOR.Devices;
using StandIn;
using Xunit;
using DataType = GARVOTOR.Devices.ISA500Device.DataType;

namespace Tests
{
    public class ISA500Tests
    {
        private readonly DeviceStandIn standIn = new DeviceStandIn(DevicePid.ISA500);
        private readonly Seen<DataType> seen = new Seen<DataType>();

        /// <summary>
        /// Subscribing only after discovery keeps the descriptor exchange out of seen.
        /// </summary>
        private ISA500Device Open()
        {
            ISA500Device isa500 = Bench.Open(standIn, d => new ISA500Device(d));
            isa500.NewInfoReceived += seen.Enqueue;
            return isa500;
        }

        [Fact]
        public void GetStatus_DecodesEchoPowerFlagsAndOrientation()
        {
            ISA500Device isa500 = Open();
            isa500.GetStatus();
            seen.WaitFor(DataType.status);
            Assert.True(isa500.status.newEchoData && isa500.status.echoValid);
            Assert.Equal(1, isa500.status.echoCount);
            Assert.Equal(12.1f, isa500.status.power12V);
            Assert.Equal(isa500.status.echoTotalTof * 1482f, isa500.status.echoTotalDistance, 3);
            Assert.False(isa500.status.usbCableConnected);
            Assert.True(isa500.HasImuSensor);
            Assert.NotEqual(0f, isa500.status.q0);
            Assert.Equal(isa500.status.heading, isa500.ahrs.heading);
        }

        [Fact]
        public void Status_WithoutImuInConfig_OrientationZeroedButAhrsKeepsIt()
        {
            standIn.config = 0;
            ISA500Device isa500 = Open();
            isa500.GetStatus();
            seen.WaitFor(DataType.status);
            Assert.False(isa500.HasImuSensor);
            Assert.Equal(0f, isa500.status.q0);
            Assert.Equal(0f, isa500.status.heading);
            Assert.NotEqual(0f, isa500.ahrs.q0);
        }

        [Fact]
        public void WrongLengthReplies_LeaveStatusAndSettings_AndDontTellPoller()
        {
            using LogLines log = new LogLines();
            Wire wire = new Wire();
            ISA500Device isa500 = new ISA500Device(0x04DA0001);
            isa500.Attach(wire);
            isa500.NewInfoReceived += seen.Enqueue;
            // A long timeout means no retry is sent during the 100 ms sleep below, so any second
            // request could only come from a status reply that was accepted.
            isa500.stdTimeout = 5000;
            isa500.statusPoller.Start(10);
            Bench.Wait(() => wire.Count == 1);
            byte[] status = new byte[54];
            status[0] = 0x03;
            wire.Reply(0x04DA0001, 10, status);
            // The get layout is 127 bytes (the 125-byte set layout plus two inserted counts); this
            // reply is one byte short, and 0x80 would make baudrate non-zero if it were decoded.
            byte[] settings = new byte[126];
            settings[0] = 0x80;
            wire.Reply(0x04DA0001, 12, settings);
            System.Threading.Thread.Sleep(100);
            Assert.Equal(1, wire.Count);
            Assert.False(isa500.status.echoValid);
            Assert.Equal(0, isa500.settings.baudrate);
            // Each rejected reply raises undefined rather than status or settings.
            Assert.Equal(new[] { DataType.undefined, DataType.undefined }, seen);
            Assert.True(log.Has("Failed to read status") && log.Has("Failed to read settings"));

            // A reply of the right length is accepted, after which the poller sends its next
            // request and the count reaches 2.
            wire.Reply(0x04DA0001, 10, new byte[55]);
            Bench.Wait(() => wire.Count == 2);
            isa500.statusPoller.Stop();
        }

        [Fact]
        public void SetSettings_WithAndWithoutConfirm_ComeBackTheSame()
        {
            using LogLines log = new LogLines();
            ISA500Device isa500 = Open();
            isa500.GetSettings();
            seen.WaitFor(DataType.settings);
            ISA500Device.Settings s = isa500.settings;
            Assert.Equal(1482f, s.speedOfSound);
            Assert.Equal(21, s.pingOutputStrCount);
            s.baudrate = 115200;
            s.maxRange = 50.5f;
            s.orientationInverted = true;
            s.pingUseString = true;
            s.pingInterrogationStr = "#p\r";
            s.ahrsAutoIntervalMs = 250;
            s.ahrsOutputStr = 3;
            s.aOutMode = ISA500Device.Settings.AnalogueMode.current;
            s.aOutMaxVal = 20f;
            isa500.SetSettings(s);
            Bench.Wait(() => log.Has("Settings updated"));
            Assert.Equal(125, standIn.received[13].Length);
            isa500.LoadDefaultSettings();
            isa500.GetSettings();
            seen.WaitFor(DataType.settings, 2);
            Assert.Equal(115200, s.baudrate);
            Assert.Equal(50.5f, s.maxRange);
            Assert.True(s.orientationInverted && s.pingUseString);
            Assert.Equal("#p\r", s.pingInterrogationStr);
            Assert.Equal(250, s.ahrsAutoIntervalMs);
            Assert.Equal(3, s.ahrsOutputStr);
            Assert.Equal(4, s.ahrsOutputStrCount);
            Assert.Equal(ISA500Device.Settings.AnalogueMode.current, s.aOutMode);
            Assert.Equal(20f, s.aOutMaxVal);

            s.frequency = 450000;
            // No log wait follows this set; the GetSettings right after it still reads back the
            // new frequency.
            isa500.SetSettings(s, false);
            isa500.GetSettings();
            seen.WaitFor(DataType.settings, 3);
            Assert.Equal(450000, isa500.settings.frequency);
        }

        [Fact]
        public void GetEchoData_FillsEchoes()
        {
            ISA500Device isa500 = Open();
            isa500.GetEchoData();
            seen.WaitFor(DataType.echoData);
            Assert.Equal(2, isa500.echoData.Length);
            Assert.Equal(2 * isa500.echoData[0].echoTotalTof, isa500.echoData[1].echoTotalTof);
            Assert.Equal(0.6f, isa500.echoData[1].correlation);
        }

        [Fact]
        public void GetWaveForm_BatchByBatchUntilEmptyBatch()
        {
            ISA500Device isa500 = Open();
            isa500.GetWaveForm();
            seen.WaitFor(DataType.waveForm);
            Assert.Equal(500, isa500.EchoWaveform.Count);
            Assert.Equal(Enumerable.Range(0, 500), isa500.EchoWaveform.Select(p => p.X));
            Assert.Equal(new byte[] { 0xF4, 0x01 }, standIn.received[22]);
            Assert.Contains(isa500.EchoWaveform, p => p.Y < 0);
        }

        [Fact]
        public void Commands_ReachTheDevice()
        {
            ISA500Device isa500 = Open();
            isa500.Ping();
            isa500.TestPing();
            isa500.TestUart();
            isa500.SetTvgDac(1234);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac0to5v5, 2.75);
            // The keys are the command numbers these calls send. The test waits for all of them
            // because replies can come back in any order.
            Bench.Wait(() => new[] { 20, 25, 26, 24, 23 }.All(standIn.received.ContainsKey));
            // 1234 is 0x04D2, packed little-endian.
            Assert.Equal(new byte[] { 0xD2, 0x04 }, standIn.received[24]);
            // 2.75 is half of 5.5, giving 0x8000 after mode byte 0.
            Assert.Equal(new byte[] { 0, 0x00, 0x80 }, standIn.received[23]);
        }

        [Fact]
        public void SetAnalogueOutDac_ScalesPerModeAndClamps()
        {
            Wire wire = new Wire();
            ISA500Device isa500 = new ISA500Device(0x04DA0001);
            isa500.Attach(wire);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac0to11v, 5.5);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac0to20ma, 10);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac0to24ma, 12);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac4to20ma, 12);
            isa500.SetAnalogueOutDac(ISA500Device.DacMode.dac0to5v5, 6);
            int[] counts = wire.sent.Select(p => p.payload[1] | p.payload[2] << 8).ToArray();
            // Each of the first four values sits at mid-scale of its mode, including 12 mA within
            // 4–20 mA, so each gives 32768. A value of 6 V is above the 5.5 V limit and clamps to
            // 65535.
            Assert.Equal(new[] { 32768, 32768, 32768, 32768, 65535 }, counts);
            Assert.Equal(new byte[] { 1, 6, 7, 5, 0 }, wire.sent.Select(p => p.payload[0]));
        }

        [Fact]
        public void SettingsFile_SavedLoadedDefaulted_OtherFilesRefused()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes a comma as the decimal separator, so the round-trip also
            // checks that the file format does not follow the current culture. The finally block
            // restores the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using LogLines log = new LogLines();
                string folder = Bench.NewFolder();
                ISA500Device isa500 = new ISA500Device(0x04DA0005);
                isa500.NewInfoReceived += seen.Enqueue;
                isa500.LoadDefaultSettings();
                Assert.Equal("#p\r", isa500.settings.pingInterrogationStr);
                // The Count fields come from the device's get layout rather than from the set
                // layout, so they are left out of the values that are set and compared.
                var fields = typeof(ISA500Device.Settings).GetFields().Where(f => !f.Name.EndsWith("Count")).ToArray();
                foreach (var field in fields)
                {
                    // Values derived from each name's length give most fields a distinct
                    // non-default value, and every enum is set to 1.
                    object value = field.FieldType == typeof(string) ? "#x\r" : field.FieldType == typeof(bool) ? true :
                        field.FieldType == typeof(float) ? 1.25f + field.Name.Length : field.FieldType == typeof(int) ? field.Name.Length :
                        Enum.ToObject(field.FieldType, 1);
                    field.SetValue(isa500.settings, value);
                }
                object[] saved = fields.Select(f => f.GetValue(isa500.settings)).ToArray();
                isa500.SaveSettingToFile(folder + "/a.xml", isa500.settings);
                // 5 is the low 16 bits of the address the device was built with.
                Assert.Contains("serial number\" value=\"5\"", File.ReadAllText(folder + "/a.xml"));

                isa500.LoadDefaultSettings();
                isa500.LoadSettingFromFile(folder + "/a.xml");
                Assert.Equal(saved, fields.Select(f => f.GetValue(isa500.settings)));
                Assert.Equal(21, isa500.settings.pingOutputStrCount);
                // The three loadedSettings come from the two default loads and the one file load.
                Assert.Equal(Enumerable.Repeat(DataType.loadedSettings, 3), seen);

                ISM3DDevice ism3d = new ISM3DDevice();
                ism3d.LoadDefaultSettings();
                ism3d.SaveSettingToFile(folder + "/b.xml", ism3d.settings);
                // A file written by a different device class and a missing file both leave the
                // settings unchanged and log the same message.
                isa500.LoadSettingFromFile(folder + "/b.xml");
                isa500.LoadSettingFromFile(folder + "/missing.xml");
                Assert.Equal(saved, fields.Select(f => f.GetValue(isa500.settings)));
                Assert.True(log.Has("Invalid Settings file"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Log_RowsWithOrientationAndGpsColumns()
        {
            string folder = Bench.NewFolder();
            ISA500Device isa500 = Open();
            isa500.GetStatus();
            seen.WaitFor(DataType.status);
            isa500.NewLog(Path.Combine(folder, "log"));
            isa500.AddToLog();
            isa500.gps = new GPS { fixQuality = GPS.FixQuality.Fix, Longitude = 10.5, Latitude = 59.25, MSLAltitude = 3 };
            isa500.AddToLog();
            string file = Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories).Single();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            Assert.Contains("Heading, Pitch, Roll, Longitude", lines[0]);
            Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
            // Rows written without a GPS fix end in zeroed position columns.
            Assert.EndsWith(", 0.000000, 0.000000, 0.000", lines[1]);
            Assert.EndsWith(", 10.500000, 59.250000, 3.000", lines[2]);

            ISA500Device noImu = Bench.Open(new DeviceStandIn(DevicePid.ISA500, 2) { config = 0 }, d => new ISA500Device(d));
            noImu.NewInfoReceived += seen.Enqueue;
            noImu.GetStatus();
            seen.WaitFor(DataType.status, 2);
            string other = Path.Combine(folder, "other.csv");
            File.WriteAllText(other, "");
            noImu.SetLogFile(other);
            noImu.AddToLog();
            Assert.Equal(9, File.ReadAllText(other).Split(',').Length);
        }
    }
}
