using System;
using System.Diagnostics;
using System.Threading;
using Comms.Framing;
using Comms.Network;
using GARVOTOR.Devices;

namespace Example
{
    /// <summary>
    /// Discovers the device a UDP link reaches, opens it as its class, reads its settings and
    /// status and prints them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 5000;
            Trace.Listeners.Add(new ConsoleTraceListener());

            NetworkPhy link = new NetworkPhy(host, port, new CobsFraming());
            if (!link.Open())
            {
                Console.WriteLine("Cannot open a UDP link to {0}:{1}", host, port);
                return 1;
            }
            GarvotorDevice found = new GarvotorDevice(uint.MaxValue);
            found.Attach(link);
            if (!Ask(found, found.GetDescriptor))
            {
                Console.WriteLine("No device answered at {0}:{1}", host, port);
                return 1;
            }
            Console.WriteLine("Found {0}, serial number {1}, firmware {2}, config 0x{3:X}",
                found.pid, found.AddressToString(), found.FirmwareVersionToString(), found.config);

            switch (found.pid)
            {
                case DevicePid.ISA500:
                    ISA500Device isa500 = new ISA500Device(found);
                    Ask(isa500, isa500.GetSettings, isa500.GetStatus);
                    Print(isa500.settings, isa500.status);
                    break;
                case DevicePid.ISM3D:
                    ISM3DDevice ism3d = new ISM3DDevice(found);
                    Ask(ism3d, ism3d.GetSettings, ism3d.GetStatus);
                    Print(ism3d.settings, ism3d.status);
                    break;
                case DevicePid.ISS360:
                    ISS360Device iss360 = new ISS360Device(found);
                    Ask(iss360, iss360.GetSettings, iss360.GetSetup, iss360.GetStatus);
                    Print(iss360.settings, iss360.setup, iss360.status);
                    break;
                case DevicePid.TestJig:
                    TestJigDevice jig = new TestJigDevice(found);
                    Ask(jig, jig.GetSettings, jig.GetStatus);
                    Print(jig.settings, jig.status);
                    break;
            }
            link.Close();
            return 0;
        }

        /// <summary>
        /// Sends each request in turn and waits for its reply; false if one doesn't come.
        /// </summary>
        private static bool Ask(GarvotorDevice device, params Action[] requests)
        {
            using (SemaphoreSlim replies = new SemaphoreSlim(0))
            {
                GarvotorDevice.ReplyReceivedDelegate count = packet => replies.Release();
                device.ReplyReceived += count;
                bool answered = true;
                foreach (Action request in requests)
                {
                    request();
                    answered &= replies.Wait(2000);
                }
                device.ReplyReceived -= count;
                return answered;
            }
        }

        private static void Print(params object[] values)
        {
            foreach (object value in values)
            {
                Console.WriteLine(value.GetType().Name + ":");
                foreach (var field in value.GetType().GetFields())
                    Console.WriteLine("  {0} = {1}", field.Name, field.GetValue(value));
            }
        }
    }
}
