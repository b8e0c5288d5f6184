using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Comms;
using Comms.Framing;
using Comms.Packet;
using Comms.Serial;
using GARVOTOR.Devices;
using StandIn;
using Xunit;

namespace Tests
{
    public class LinkTests
    {
        [Fact]
        public void Cobs_FramesSplitAndJoinedAcrossReads_ComeBackWhole()
        {
            // The frames include embedded zeros, a frame longer than 254 bytes and a one-byte
            // frame. The second frame holds 1..255 with each multiple of 256 replaced by 7, so it
            // has no zero byte of its own, yet COBS still has to split it into more than one code
            // block.
            byte[][] frames =
            {
                new byte[] { 0, 1, 0, 0, 2 },
                Enumerable.Range(1, 600).Select(n => (byte)(n % 256 == 0 ? 7 : n)).ToArray(),
                new byte[] { 5 }
            };
            CobsFraming sender = new CobsFraming();
            byte[] stream = frames.SelectMany(f => { Frame framed = sender.BuildFrame(f, f.Length); return framed.data.Take(framed.length); }).ToArray();
            // COBS removes every zero from the data and ends each frame with a single zero
            // delimiter, so the stream holds exactly one zero per frame.
            Assert.Equal(frames.Length, stream.Count(b => b == 0));

            // Reads of 1 byte, of 7 bytes and of the whole stream at once cut the frames at
            // different points; each pass uses a new receiver so no partial frame leaks between
            // passes.
            foreach (int readSize in new[] { 1, 7, stream.Length })
            {
                CobsFraming receiver = new CobsFraming();
                var got = new System.Collections.Generic.List<byte[]>();
                for (int start = 0; start < stream.Length; start += readSize)
                {
                    byte[] read = stream.Skip(start).Take(readSize).ToArray();
                    int offset = 0;
                    // GetFrame advances offset through the read and returns a frame of length 0
                    // until a delimiter completes one, so any partial frame is held inside the
                    // receiver between calls.
                    while (offset < read.Length)
                    {
                        Frame frame = receiver.GetFrame(read, ref offset, read.Length);
                        if (frame.length > 0)
                            got.Add(frame.data.Take(frame.length).ToArray());
                    }
                }
                Assert.Equal(frames, got);
            }
        }

        [Fact]
        public void Packet_BadCrcOrShortFrame_IsRefused()
        {
            byte[] frame = null;
            // Serialise takes a null buffer by reference and returns the number of bytes written,
            // so frame is assigned inside the call.
            int length = new PacketV1(0x04DA0001, 0x00010000, 12, new byte[] { 1, 2, 3 }).Serialise(ref frame, 0);
            PacketV1 packet = new PacketV1();
            Assert.True(packet.Deserialise(frame, length));
            Assert.Equal(new byte[] { 1, 2, 3 }, packet.payload);
            Assert.Equal(0x04DA0001u, packet.header.dstAddress);
            // Only the first 10 bytes are refused as too short, and flipping the low bit of byte
            // 10 in the full frame is refused by the CRC check.
            Assert.False(new PacketV1().Deserialise(frame, 10));
            frame[10] ^= 0x01;
            Assert.False(new PacketV1().Deserialise(frame, length));
        }

        [Fact]
        public void CommsMgr_PacksLittleEndian()
        {
            byte[] data = new byte[10];
            int index = 0;
            CommsMgr.Pack16BitValue(300, data, ref index);
            CommsMgr.Pack32BitValue(-2, data, ref index);
            CommsMgr.PackFloat(1.5f, data, ref index);
            // 300 = 0x012C gives 0x2C, 0x01; -2 in two's complement gives 0xFE followed by three
            // 0xFF; 1.5f is 0x3FC00000 and gives 0, 0, 0xC0, 0x3F. Reading back must consume
            // exactly the 10 bytes written.
            Assert.Equal(new byte[] { 0x2C, 0x01, 0xFE, 0xFF, 0xFF, 0xFF, 0, 0, 0xC0, 0x3F }, data);
            index = 0;
            Assert.Equal(300, CommsMgr.Get16BitValue(data, ref index));
            Assert.Equal(-2, CommsMgr.Get32BitValue(data, ref index));
            Assert.Equal(1.5f, CommsMgr.GetfloatValue(data, ref index));
            Assert.Equal(10, index);
        }

        [Fact]
        public void SerialLink_DeviceAnswersOverPtyPair()
        {
            string folder = Bench.NewFolder();
            using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/pc pty,raw,echo=0,link={folder}/device");
            // socat links two raw, non-echoing pseudo-terminals and exposes them in the folder as
            // pc and device; both links must exist before either side is opened.
            Bench.Wait(() => File.Exists(folder + "/pc") && File.Exists(folder + "/device"));
            IphyInterface deviceSide = new DeviceStandIn(DevicePid.ISM3D).StartSerial(folder + "/device");
            SerialPhy link = new SerialPhy(folder + "/pc", 115200, new CobsFraming());
            Assert.True(link.Open());
            try
            {
                ISM3DDevice ism3d = new ISM3DDevice();
                ism3d.Attach(link);
                var seen = new Seen<ISM3DDevice.DataType>();
                ism3d.NewInfoReceived += seen.Enqueue;
                ism3d.GetDescriptor();
                // connected is checked only after both a descriptor reply and a status reply have
                // been received.
                seen.WaitFor(ISM3DDevice.DataType.descriptor);
                ism3d.GetStatus();
                seen.WaitFor(ISM3DDevice.DataType.status);
                Assert.True(ism3d.connected);
                Assert.NotEqual(0f, ism3d.status.q0);
            }
            finally
            {
                link.Close();
                deviceSide.Close();
                socat.Kill();
            }
        }

        [Fact]
        public void Discover_LearnsDeviceThenOpensItAsItsClass()
        {
            DeviceStandIn standIn = new DeviceStandIn(DevicePid.ISA500, 77) { firmwareVersion = 0x0203 };
            ISA500Device isa500 = Bench.Open(standIn, found =>
            {
                Assert.Equal(standIn.address, found.dstAddress);
                Assert.Equal(DeviceMode.Application, found.mode);
                return new ISA500Device(found);
            });
            Assert.Equal(DevicePid.ISA500, isa500.pid);
            Assert.Equal("77", isa500.AddressToString());
            Assert.Equal("2.3", isa500.FirmwareVersionToString());
            Assert.Equal(0x02, isa500.config);
            var seen = new Seen<ISA500Device.DataType>();
            isa500.NewInfoReceived += seen.Enqueue;
            isa500.GetDescriptor();
            seen.WaitFor(ISA500Device.DataType.descriptor);
        }

        [Fact]
        public void ReplyTimeout_RaisedLoggedAndDisconnects()
        {
            using LogLines log = new LogLines();
            DeviceStandIn isa500StandIn = new DeviceStandIn(DevicePid.ISA500);
            isa500StandIn.unanswered.Add(13);
            ISA500Device isa500 = Bench.Open(isa500StandIn, d => new ISA500Device(d));
            isa500.stdTimeout = 100;
            int timeouts = 0;
            isa500.ReplyTimeOut += (packet, timeout) =>
            {
                Assert.Equal(13, ((PacketV1)packet).header.command);
                Assert.Equal(100, timeout);
                timeouts++;
            };
            Assert.True(isa500.connected);
            isa500.SetSettings(isa500.settings);
            // Exactly one timeout must be raised, the warning logged, and connected cleared.
            Bench.Wait(() => timeouts == 1 && log.Has("Warning: settings failed to update"));
            Assert.False(isa500.connected);
            // With false as the second argument no timeout is expected: after 300 ms, three times
            // the timeout, the count must still be 1.
            isa500.SetSettings(isa500.settings, false);
            Thread.Sleep(300);
            Assert.Equal(1, timeouts);

            DeviceStandIn ism3dStandIn = new DeviceStandIn(DevicePid.ISM3D);
            ism3dStandIn.unanswered.Add(13);
            ISM3DDevice ism3d = Bench.Open(ism3dStandIn, d => new ISM3DDevice(d));
            ism3d.stdTimeout = 100;
            DeviceStandIn iss360StandIn = new DeviceStandIn(DevicePid.ISS360);
            iss360StandIn.unanswered.Add(13);
            ISS360Device iss360 = Bench.Open(iss360StandIn, d => new ISS360Device(d));
            iss360.stdTimeout = 100;
            ism3d.LoadDefaultSettings();
            ism3d.SetSettings(ism3d.settings);
            iss360.SetSettings(iss360.settings);
            // The log count includes the ISA500 warning from above, so 3 means each of the other
            // two device classes logged its own warning and disconnected as well.
            Bench.Wait(() => !ism3d.connected && !iss360.connected && log.Count("Warning: settings failed to update") == 3);
        }

        [Fact]
        public void StatusPoller_BringsStatusAgainAndAgain()
        {
            int isa500Count = 0, ism3dCount = 0, iss360Count = 0, jigCount = 0;
            ISA500Device isa500 = Bench.Open(new DeviceStandIn(DevicePid.ISA500), d => new ISA500Device(d));
            isa500.NewInfoReceived += t => { if (t == ISA500Device.DataType.status) isa500Count++; };
            ISM3DDevice ism3d = Bench.Open(new DeviceStandIn(DevicePid.ISM3D), d => new ISM3DDevice(d));
            ism3d.NewInfoReceived += t => { if (t == ISM3DDevice.DataType.status) ism3dCount++; };
            ISS360Device iss360 = Bench.Open(new DeviceStandIn(DevicePid.ISS360), d => new ISS360Device(d));
            iss360.NewInfoReceived += t => { if (t == ISS360Device.DataType.status) iss360Count++; };
            TestJigDevice jig = Bench.Open(new DeviceStandIn(DevicePid.TestJig), d => new TestJigDevice(d));
            jig.NewInfoReceived += t => { if (t == TestJigDevice.DataType.status) jigCount++; };

            // Every device class exposes a statusPoller of the same AutoPoller type, so all four
            // are started and stopped through one list.
            AutoPoller[] pollers = { isa500.statusPoller, ism3d.statusPoller, iss360.statusPoller, jig.statusPoller };
            // A reply overdue only after 10 s: the polling goes on by the replies alone.
            foreach (GarvotorDevice device in new GarvotorDevice[] { isa500, ism3d, iss360, jig })
                device.stdTimeout = 10000;
            foreach (AutoPoller poller in pollers)
                poller.Start(20);
            // Each count must exceed 3, so every poller has to complete several request-and-reply
            // rounds.
            Bench.Wait(() => isa500Count > 3 && ism3dCount > 3 && iss360Count > 3 && jigCount > 3);
            foreach (AutoPoller poller in pollers)
                poller.Stop();
        }

        [Fact]
        public void Poller_ResendsAfterLostReply_WaitsForReply_StopsWhenStopped()
        {
            // A Wire records sends and answers only when the test calls Reply, so lost replies can
            // be staged by hand.
            Wire wire = new Wire();
            ISM3DDevice ism3d = new ISM3DDevice(0x05A40001);
            ism3d.Attach(wire);
            ism3d.stdTimeout = 400;
            ism3d.statusPoller.Start(10);
            Bench.Wait(() => wire.Count >= 1);
            Thread.Sleep(100);
            // 100 ms after the first send, with a poll period of 10, the count is still 1: the
            // poller waits for a reply instead of sending every period, and the second send comes
            // only after the 400 timeout.
            Assert.Equal(1, wire.Count);
            Bench.Wait(() => wire.Count >= 2);

            // A 28-byte reply under id 10 answers the outstanding request, after which the poller
            // sends again.
            wire.Reply(0x05A40001, 10, new byte[28]);
            Bench.Wait(() => wire.Count >= 3);
            // After Stop, a 100 ms pause lets any send already under way land; the count must then
            // stay fixed for another 500 ms.
            ism3d.statusPoller.Stop();
            Thread.Sleep(100);
            int sent = wire.Count;
            Thread.Sleep(500);
            Assert.Equal(sent, wire.Count);
        }
    }
}
