/*
 * Exercises the ISS360 device class against a simulated device. Each test opens a fresh link,
 * sends requests, and blocks until the matching data-type event arrives before checking the parsed
 * fields. Most tests go through Open, which subscribes the shared event recorder, so the counts
 * given to WaitFor are cumulative over the whole test. One test feeds raw image-line replies
 * through a bare Wire to check how the header word and sample width are decoded. The last test
 * works offline, on settings saved to and loaded from an XML file.
 */
using System.Linq;
using GARVOTOR.Devices;
using StandIn;
using Xunit;
using DataType = GARVOTOR.Devices.ISS360Device.DataType;

namespace Tests
{
    public class ISS360Tests
    {
        private readonly DeviceStandIn standIn = new DeviceStandIn(DevicePid.ISS360);
        private readonly Seen<DataType> seen = new Seen<DataType>();

        private ISS360Device Open()
        {
            ISS360Device iss360 = Bench.Open(standIn, d => new ISS360Device(d));
            iss360.NewInfoReceived += seen.Enqueue;
            return iss360;
        }

        [Fact]
        public void GetStatus_WithBufferLevel()
        {
            ISS360Device iss360 = Open();
            // Pauses after opening before the status request; the check below requires a buffer
            // level of at least 1, never 0, and a nonzero q0.
            System.Threading.Thread.Sleep(200);
            iss360.GetStatus();
            seen.WaitFor(DataType.status);
            Assert.InRange(iss360.status.bufferLevel, 1, 255);
            Assert.NotEqual(0f, iss360.status.q0);
        }

        [Fact]
        public void Settings_RoundTrip()
        {
            ISS360Device iss360 = Open();
            iss360.GetSettings();
            seen.WaitFor(DataType.settings);
            // The assertions at the end read this local s, not iss360.settings, after the defaults
            // reset and the second read.
            ISS360Device.Settings s = iss360.settings;
            Assert.True(s.useDhcp);
            s.useDhcp = false;
            s.ipAddress = 0x6401A8C0;
            s.netMask = 0x00FFFFFF;
            s.serialMode = ISS360Device.Settings.SerialMode.RS485;
            s.pitchOffset = 2.5f;
            s.orientationInverted = true;
            iss360.SetSettings(s);
            iss360.LoadDefaultSettings();
            iss360.GetSettings();
            // The count 2 is cumulative: one settings event was already consumed above, so this
            // waits for the second since opening.
            seen.WaitFor(DataType.settings, 2);
            Assert.False(s.useDhcp);
            Assert.Equal(0x6401A8C0u, s.ipAddress);
            Assert.Equal(0x00FFFFFFu, s.netMask);
            Assert.Equal(ISS360Device.Settings.SerialMode.RS485, s.serialMode);
            Assert.Equal(2.5f, s.pitchOffset);
            Assert.True(s.orientationInverted);
        }

        [Fact]
        public void SetSetup_ReadsTheSetupBack()
        {
            ISS360Device iss360 = Open();
            iss360.GetSetup();
            seen.WaitFor(DataType.setup);
            // Before any change the device reports 500 points; the new setup asks for 1200, so the
            // read-back shows the value really changed.
            Assert.Equal(500, iss360.setup.points);
            ISS360Device.Setup setup = new ISS360Device.Setup
            {
                running = true, maxTime = 0.05f, minTime = 0.001f, startFrequency = 650000, endFrequency = 750000,
                txPulseWidthUs = 80, txPulseAmplitude = 90, stepDirection = 1, stepSize = 16, sectorStart = 100,
                sectorSize = 6400, flybackMode = 1, max = 200, min = 10, points = 1200, dataType = 1
            };
            iss360.SetSetup(setup);
            seen.WaitFor(DataType.setup, 2);
            Assert.Equal(47, standIn.received[21].Length);
            // Compares every public field of Setup by reflection, so a field added to the type is
            // checked without editing this test; the boxed values are compared with Equals, so
            // 0.05f must come back exactly.
            foreach (var field in typeof(ISS360Device.Setup).GetFields())
                Assert.Equal(field.GetValue(setup), field.GetValue(iss360.setup));
        }

        [Fact]
        public void ImagePoller_BringsLinesWithSteppingAngle()
        {
            ISS360Device iss360 = Open();
            iss360.GetSetup();
            seen.WaitFor(DataType.setup);
            var angles = new System.Collections.Concurrent.ConcurrentQueue<int>();
            // Records the angle at the moment each image-line event fires; a concurrent queue is
            // used because the handler may run off the test thread while the test reads the queue.
            iss360.NewInfoReceived += t => { if (t == DataType.getSonarData) angles.Enqueue(iss360.imageLine.angle); };
            // A long reply timeout keeps a slow answer from being treated as lost, so lines arrive
            // only through the poller's own sends.
            iss360.stdTimeout = 10000;
            iss360.imagePoller.Start(10);
            Bench.Wait(() => angles.Count >= 3);
            iss360.imagePoller.Stop();
            int[] got = angles.Take(3).ToArray();
            // The first three lines must step by 32 each, giving 32, 64, 96; Take(3) ignores any
            // line that arrives before Stop takes effect.
            Assert.Equal(new[] { 32, 64, 96 }, got);
            Assert.Equal(500, iss360.imageLine.length);
            Assert.Equal(0, iss360.imageLine.dataType);
            Assert.Equal(0.1f, iss360.imageLine.maxTime);
        }

        [Fact]
        public void ImageLine_16BitHalvedAnd14BitAngle_BothWidthsCutAt1000()
        {
            Wire wire = new Wire();
            ISS360Device iss360 = new ISS360Device(0x067C0001);
            iss360.Attach(wire);
            // The reply is 4 header bytes, then 1200 samples of two bytes each. The header word
            // reads little-endian as 0x5234; its low 14 bits give the angle, 0x5234 & 0x3FFF =
            // 0x1234, and bit 14 is set, matching data type 1.
            byte[] wide = new byte[4 + 2 * 1200];
            wide[0] = 0x34;
            wide[1] = 0x52;
            wide[4] = 0x34;
            wide[5] = 0x12;
            wire.Reply(0x067C0001, 23, wide);
            Assert.Equal(1, iss360.imageLine.dataType);
            Assert.Equal(0x1234, iss360.imageLine.angle);
            Assert.Equal(1000, iss360.imageLine.length);
            // The first sample is bytes 0x34, 0x12 read little-endian, giving 0x1234; the 1200
            // samples are cut to 1000.
            Assert.Equal(0x1234, iss360.imageLine.data[0]);

            // Here the header word is 0x8001: its low 14 bits give angle 1, bit 14 is clear and
            // data type 0 follows, and each byte is one sample, so 1200 bytes are also cut to
            // 1000.
            byte[] narrow = new byte[4 + 1200];
            narrow[0] = 0x01;
            narrow[1] = 0x80;
            narrow[4] = 0xAB;
            wire.Reply(0x067C0001, 23, narrow);
            Assert.Equal(0, iss360.imageLine.dataType);
            Assert.Equal(1, iss360.imageLine.angle);
            Assert.Equal(1000, iss360.imageLine.length);
            Assert.Equal(0xAB, iss360.imageLine.data[0]);

            // Taking 404 bytes leaves 400 data bytes after the header, which in the 16-bit layout
            // halve to 200 samples, below the cut.
            wire.Reply(0x067C0001, 23, wide.Take(404).ToArray());
            Assert.Equal(200, iss360.imageLine.length);
        }

        [Fact]
        public void Buffers_ReadChunkByChunkUntilEmpty()
        {
            ISS360Device iss360 = Open();
            // Each buffer request must end in one event once all chunks are read: 1000 ADC samples
            // including negative ones, then 200 XC values and 200 energy values.
            iss360.GetAdcBuffer();
            seen.WaitFor(DataType.adcWaveForm);
            Assert.Equal(1000, iss360.adcData.Count);
            Assert.Contains(iss360.adcData, v => v < 0);
            iss360.GetXcBuffer();
            seen.WaitFor(DataType.xcData);
            Assert.Equal(200, iss360.xcData.Count);
            Assert.Equal(1f, iss360.xcData[0]);
            iss360.GetEnergyBuffer();
            seen.WaitFor(DataType.energyData);
            // Energy value n must equal n * 0.5, giving 0, 0.5, 1.0 … 99.5.
            Assert.Equal(Enumerable.Range(0, 200).Select(n => n * 0.5f), iss360.energyData);
            // The last payload under id 26 is 0x0320, which is 800 as a 32-bit little-endian
            // value.
            Assert.Equal(new byte[] { 0x20, 0x03, 0, 0 }, standIn.received[26]);
        }

        [Fact]
        public void Commands_ReachTheDevice()
        {
            ISS360Device iss360 = Open();
            iss360.HomeHead(true);
            iss360.Ping();
            iss360.SetMotorPower(300);
            iss360.SetDac(1.5);
            Bench.Wait(() => new[] { 22, 29, 28, 27 }.All(standIn.received.ContainsKey));
            Assert.Equal(new byte[] { 1 }, standIn.received[22]);
            Assert.Equal(new byte[] { 44 }, standIn.received[28]);
            // As an IEEE 754 single, 1.5 is 0x3FC00000, which little-endian gives 0, 0, 0xC0,
            // 0x3F; 44 is 0x2C, the low byte of 300 (0x012C).
            Assert.Equal(new byte[] { 0, 0, 0xC0, 0x3F }, standIn.received[27]);
        }

        [Fact]
        public void SettingsFile_SavedLoadedDefaulted()
        {
            string folder = Bench.NewFolder();
            // This device has no link, so loading defaults, saving and reloading all happen
            // locally.
            ISS360Device iss360 = new ISS360Device();
            iss360.LoadDefaultSettings();
            Assert.Equal(0x6401A8C0u, iss360.settings.ipAddress);
            iss360.settings.baudrate = 57600;
            iss360.settings.serialMode = ISS360Device.Settings.SerialMode.RS485Term;
            iss360.settings.headingOffset = 90.5f;
            iss360.settings.orientationHorizontal = true;
            iss360.SaveSettingToFile(folder + "/s.xml", iss360.settings);
            // Resetting to defaults between save and load makes the following load, not the
            // earlier assignments, the source of the settings checked below.
            iss360.LoadDefaultSettings();
            iss360.LoadSettingFromFile(folder + "/s.xml");
            Assert.Equal(57600, iss360.settings.baudrate);
            Assert.Equal(ISS360Device.Settings.SerialMode.RS485Term, iss360.settings.serialMode);
            Assert.Equal(90.5f, iss360.settings.headingOffset);
            Assert.True(iss360.settings.orientationHorizontal);
        }
    }
}
