using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Comms;
using Comms.Framing;
using Comms.Network;
using Comms.Packet;
using GARVOTOR.Devices;
using StandIn;
using Xunit;

// The library logs through the process-wide Trace, so tests that read the log run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Bench
    {
        /// <summary>
        /// Discovers the stand-in's device over UDP at the broadcast address, as a program does,
        /// and opens it as its class.
        /// </summary>
        public static T Open<T>(DeviceStandIn standIn, Func<GarvotorDevice, T> open)
        {
            NetworkPhy link = new NetworkPhy("127.0.0.1", standIn.StartUdp(0), new CobsFraming());
            Assert.True(link.Open());
            GarvotorDevice found = new GarvotorDevice(uint.MaxValue);
            found.Attach(link);
            found.GetDescriptor();
            Wait(() => found.pid == standIn.pid);
            return open(found);
        }

        public static void Wait(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(5);
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The data types a device class raised, in order.
    /// </summary>
    public class Seen<T> : ConcurrentQueue<T>
    {
        public void WaitFor(T dataType, int count = 1)
        {
            Bench.Wait(() => this.Count(d => d.Equals(dataType)) >= count);
        }
    }

    /// <summary>
    /// Collects the library's log lines while it lives.
    /// </summary>
    public sealed class LogLines : TraceListener
    {
        private readonly List<string> lines = new List<string>();

        public LogLines()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            lock (lines)
                lines.Add(message);
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }

        public int Count(string text)
        {
            lock (lines)
                return lines.Count(l => l.Contains(text));
        }

        public bool Has(string text)
        {
            return Count(text) > 0;
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A link that keeps the packets sent and hands in replies a test makes, such as ones of a
    /// length no device gives.
    /// </summary>
    public class Wire : IphyInterface
    {
        public readonly List<PacketV1> sent = new List<PacketV1>();
        public PhyType type { get; set; }
        public event FrameReceivedDelegate FrameReceived;

        public bool Open()
        {
            return true;
        }

        public void Close()
        {
        }

        public void SendFrame(byte[] frame, int length)
        {
            PacketV1 packet = new PacketV1();
            Assert.True(packet.Deserialise(frame, length));
            lock (sent)
                sent.Add(packet);
        }

        public int Count
        {
            get { lock (sent) return sent.Count; }
        }

        public void Reply(uint from, int command, byte[] payload)
        {
            byte[] frame = null;
            int length = new PacketV1(0x00010000, from, command, payload).Serialise(ref frame, 0);
            FrameReceived(frame, length);
        }
    }
}
