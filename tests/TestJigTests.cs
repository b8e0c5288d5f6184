using System.Linq;
using GARVOTOR.Devices;
using StandIn;
using Xunit;
using DataType = GARVOTOR.Devices.TestJigDevice.DataType;

namespace Tests
{
    public class TestJigTests
    {
        private readonly DeviceStandIn standIn = new DeviceStandIn(DevicePid.TestJig);
        private readonly Seen<DataType> seen = new Seen<DataType>();

        private TestJigDevice Open()
        {
            TestJigDevice jig = Bench.Open(standIn, d => new TestJigDevice(d));
            jig.NewInfoReceived += seen.Enqueue;
            return jig;
        }

        [Fact]
        public void GetStatus_ButtonTemperatureAnalogue()
        {
            TestJigDevice jig = Open();
            jig.GetStatus();
            seen.WaitFor(DataType.status);
            // With power off the analogue reading is 0; after power on in current mode it must lie
            // between 11 and 13, and WaitFor counts this as the second status event.
            Assert.InRange(jig.status.temperature, 20f, 22f);
            Assert.Equal(0f, jig.status.analogueValue);
            jig.SetPower(true);
            jig.SetAnalogueMode(TestJigDevice.Settings.AnalogueMode.current);
            jig.GetStatus();
            seen.WaitFor(DataType.status, 2);
            Assert.InRange(jig.status.analogueValue, 11f, 13f);
        }

        [Fact]
        public void SetCommands_ChangeLocalAndDeviceSettings()
        {
            TestJigDevice jig = Open();
            jig.GetSettings();
            seen.WaitFor(DataType.settings);
            Assert.Equal(9600, jig.settings.baudrate);
            jig.SetInterface(TestJigDevice.Settings.SerialMode.RS485, 115200);
            jig.SetPower(true);
            jig.SetTrigger(true);
            jig.SetAnalogueMode(TestJigDevice.Settings.AnalogueMode.current);
            // The local settings change as soon as each Set call returns, without waiting for any
            // reply.
            Assert.Equal(115200, jig.settings.baudrate);
            Assert.Equal(TestJigDevice.Settings.SerialMode.RS485, jig.settings.serialMode);
            Assert.Equal(TestJigDevice.Settings.AnalogueMode.current, jig.settings.analogueMode);
            Assert.True(jig.settings.power && jig.settings.triggerLevel);
            TestJigDevice fresh = Bench.Open(standIn, d => new TestJigDevice(d));
            fresh.NewInfoReceived += seen.Enqueue;
            fresh.GetSettings();
            seen.WaitFor(DataType.settings, 2);
            Assert.Equal(115200, fresh.settings.baudrate);
            Assert.Equal(TestJigDevice.Settings.SerialMode.RS485, fresh.settings.serialMode);
            Assert.Equal(TestJigDevice.Settings.AnalogueMode.current, fresh.settings.analogueMode);
            Assert.True(fresh.settings.power && fresh.settings.triggerLevel);
        }

        [Fact]
        public void FindClient_DescriptorOfDeviceOnJig()
        {
            TestJigDevice jig = Open();
            jig.FindClient();
            seen.WaitFor(DataType.client);
            Assert.Equal(DevicePid.ISA500, jig.client.pid);
            Assert.Equal(42, jig.client.sn);
            Assert.Equal(0x02, jig.client.config);
            Assert.Equal(0x0102, jig.client.firmwareVersion);
        }

        [Fact]
        public void LoadDefaultSettings_ResetsBaudAndMode()
        {
            // No link is attached, so the reset happens entirely locally.
            TestJigDevice jig = new TestJigDevice();
            jig.NewInfoReceived += seen.Enqueue;
            jig.settings.baudrate = 115200;
            jig.settings.serialMode = TestJigDevice.Settings.SerialMode.RS485;
            jig.settings.power = true;
            jig.LoadDefaultSettings();
            Assert.Equal(9600, jig.settings.baudrate);
            Assert.Equal(TestJigDevice.Settings.SerialMode.RS232, jig.settings.serialMode);
            // The reset restores the baud rate and serial mode but leaves power as it was set.
            Assert.True(jig.settings.power);
            // Exactly one loadedSettings event is raised, and no other event.
            Assert.Equal(new[] { DataType.loadedSettings }, seen);
        }
    }
}
