/*
 * Exercises ISM3DDevice against a DeviceStandIn opened through Bench: each test sends requests,
 * waits on Seen for the matching DataType event, then checks the parsed values or the bytes
 * recorded in standIn.received. Open wires NewInfoReceived into seen, so it must run before any
 * request whose reply a test waits for. Settings round trips, saving and loading settings files,
 * and CSV logging are covered, the last two writing to a fresh folder from Bench.NewFolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using GARVOTOR.Devices;
using StandIn;
using Xunit;
using DataType = GARVOTOR.Devices.ISM3DDevice.DataType;

namespace Tests
{
    public class ISM3DTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own
        /// DeviceStandIn and Seen queue with no events carried over.
        /// </summary>
        private readonly DeviceStandIn standIn = new DeviceStandIn(DevicePid.ISM3D);
        private readonly Seen<DataType> seen = new Seen<DataType>();

        private ISM3DDevice Open()
        {
            ISM3DDevice ism3d = Bench.Open(standIn, d => new ISM3DDevice(d));
            // This subscription is what lets seen.WaitFor observe replies; a device built without
            // Open, as in the file test, raises nothing into seen.
            ism3d.NewInfoReceived += seen.Enqueue;
            return ism3d;
        }

        [Fact]
        public void Ahrs_ImuDataCalibrationAndBiases()
        {
            ISM3DDevice ism3d = Open();
            ism3d.ahrs.GetImuData();
            seen.WaitFor(DataType.imuData);
            // The asserts fix the IMU readings the DeviceStandIn reports: 9.81 on accel Z and -40
            // on mag Z.
            Assert.Equal(9.81f, ism3d.ahrs.accel.Z);
            Assert.Equal(-40f, ism3d.ahrs.mag.Z);
            ism3d.ahrs.SetGyroBias(1, 2, 3);
            ism3d.ahrs.SetAccelBias(4, 5, 6);
            ism3d.ahrs.SetMagBias(7, 8, 9);
            ism3d.ahrs.GetImuCal();
            seen.WaitFor(DataType.imuCal);
            // The biases are read back through GetImuCal, so each value must make the full trip
            // through the device rather than just sit in a setter.
            Assert.Equal(new Vector3(1, 2, 3), ism3d.ahrs.gyroBias);
            Assert.Equal(new Vector3(4, 5, 6), ism3d.ahrs.accelBias);
            Assert.Equal(new Vector3(7, 8, 9), ism3d.ahrs.magBias);
            ism3d.ahrs.AutoAccelBias();
            ism3d.ahrs.AutoGyroBias();
            // The auto-bias calls have no awaited event, so the test only checks that requests
            // under keys 18 and 19 reached the DeviceStandIn.
            Bench.Wait(() => standIn.received.ContainsKey(18) && standIn.received.ContainsKey(19));
        }

        [Fact]
        public void GetStatus_HeadingPitchRollQuaternion()
        {
            ISM3DDevice ism3d = Open();
            ism3d.GetStatus();
            seen.WaitFor(DataType.status);
            ISM3DDevice.Status s = ism3d.status;
            // Heading is used as yaw, and CreateFromYawPitchRoll takes radians, so degrees are
            // scaled by pi/180; a heading of 90 becomes yaw pi/2.
            Quaternion expected = Quaternion.CreateFromYawPitchRoll(s.heading * MathF.PI / 180, s.pitch * MathF.PI / 180, s.roll * MathF.PI / 180);
            // Only W and Z are compared, to 4 decimal places, against q0 and q3.
            Assert.Equal(expected.W, s.q0, 4);
            Assert.Equal(expected.Z, s.q3, 4);
            Assert.Equal(s.pitch, ism3d.ahrs.pitch);
        }

        [Fact]
        public void Settings_RoundTrip_InertialBitInvertedBothWays()
        {
            ISM3DDevice ism3d = Open();
            ism3d.GetSettings();
            seen.WaitFor(DataType.settings);
            ISM3DDevice.Settings s = ism3d.settings;
            Assert.True(s.inertialMode);
            Assert.Equal("#o\r", s.ahrsInterrogationStr);
            Assert.Equal(9, s.ahrsOutputStrCount);
            s.inertialMode = false;
            s.orientationHorizontal = true;
            s.headingOffset = 12.5f;
            s.ahrsAutoIntervalMs = 200;
            s.ahrsInterrogationStr = "#q\r";
            ism3d.SetSettings(s);
            ism3d.GetSettings();
            // The count climbs to 2 and then 3 with each settings reply in this test.
            seen.WaitFor(DataType.settings, 2);
            // Byte 24 of the payload recorded under key 13 reads 0x03 with inertialMode false and
            // orientationHorizontal true, and 0x02 below once inertialMode is true, so its low bit
            // is the inverse of the flag.
            Assert.Equal(0x03, standIn.received[13][24]);
            Assert.False(s.inertialMode);
            Assert.True(s.orientationHorizontal);
            Assert.Equal(12.5f, s.headingOffset);
            Assert.Equal(200, s.ahrsAutoIntervalMs);
            Assert.Equal("#q\r", s.ahrsInterrogationStr);

            s.inertialMode = true;
            ism3d.SetSettings(s, false);
            ism3d.GetSettings();
            seen.WaitFor(DataType.settings, 3);
            Assert.Equal(0x02, standIn.received[13][24]);
            Assert.True(s.inertialMode);
        }

        [Fact]
        public void TestUart_ReachesTheDevice()
        {
            ISM3DDevice ism3d = Open();
            ism3d.TestUart();
            Bench.Wait(() => standIn.received.ContainsKey(30));
        }

        [Fact]
        public void SettingsFile_SavedLoadedDefaulted()
        {
            using LogLines log = new LogLines();
            string folder = Bench.NewFolder();
            ISM3DDevice ism3d = new ISM3DDevice();
            ism3d.LoadDefaultSettings();
            ism3d.settings.inertialMode = false;
            ism3d.settings.rollOffset = -1.75f;
            ism3d.settings.parity = ISM3DDevice.Settings.SerialParity.Odd;
            ism3d.SaveSettingToFile(folder + "/s.xml", ism3d.settings);
            // Resetting to defaults between save and load shows the loaded values come from the
            // file, since defaults have inertialMode true.
            ism3d.LoadDefaultSettings();
            Assert.True(ism3d.settings.inertialMode);
            ism3d.LoadSettingFromFile(folder + "/s.xml");
            Assert.False(ism3d.settings.inertialMode);
            Assert.Equal(-1.75f, ism3d.settings.rollOffset);
            Assert.Equal(ISM3DDevice.Settings.SerialParity.Odd, ism3d.settings.parity);
            Assert.Equal("#o\r", ism3d.settings.ahrsInterrogationStr);

            ISS360Device iss360 = new ISS360Device();
            iss360.SaveSettingToFile(folder + "/other.xml", iss360.settings);
            // A file written by ISS360Device is rejected: the settings keep the earlier -1.75 roll
            // offset and the log gets "Invalid Settings file".
            ism3d.LoadSettingFromFile(folder + "/other.xml");
            Assert.Equal(-1.75f, ism3d.settings.rollOffset);
            Assert.True(log.Has("Invalid Settings file"));
        }

        [Fact]
        public void Log_RowsWithOrientation()
        {
            string folder = Bench.NewFolder();
            ISM3DDevice ism3d = Open();
            ism3d.GetStatus();
            seen.WaitFor(DataType.status);
            ism3d.NewLog(Path.Combine(folder, "log"));
            ism3d.AddToLog();
            // Single also asserts that exactly one CSV file was created anywhere under the folder.
            string[] lines = File.ReadAllLines(Directory.GetFiles(folder, "*.csv", SearchOption.AllDirectories).Single());
            Assert.Equal("Date, Time, Heading, Pitch, Roll, Longitude, Latitude, Altitude (meters)", lines[0]);
            // Heading is matched as two-decimal invariant-culture text, so 123.456 must appear as
            // 123.46.
            Assert.Contains(ism3d.status.heading.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), lines[1]);
            // No position is set in this test, and the row ends with zero longitude and latitude
            // to six places and altitude to three.
            Assert.EndsWith(", 0.000000, 0.000000, 0.000", lines[1]);
        }
    }
}
