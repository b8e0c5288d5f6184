using System;
using System.Threading;

namespace GARVOTOR.Devices
{
    /// <summary>
    /// Sends one command through a device at an interval while started. The next command goes out
    /// only after ReplyReceived, or once the reply is overdue, so a slow device isn't flooded and
    /// a lost or rejected reply doesn't stop the polling.
    /// </summary>
    public class AutoPoller
    {
        private readonly GarvotorDevice device;
        private readonly int command;
        private readonly object sync = new object();
        private Timer timer;
        private bool waiting;
        private DateTime lastSent;

        public AutoPoller(GarvotorDevice device, int command)
        {
            this.device = device;
            this.command = command;
        }

        public void Start(int intervalMs)
        {
            lock (sync)
            {
                Stop();
                waiting = false;
                timer = new Timer(Poll, null, 0, intervalMs);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                    timer.Dispose();
                timer = null;
            }
        }

        public void ReplyReceived()
        {
            lock (sync)
                waiting = false;
        }

        private void Poll(object state)
        {
            lock (sync)
            {
                if (timer == null || (waiting && DateTime.UtcNow - lastSent < TimeSpan.FromMilliseconds(device.stdTimeout)))
                    return;
                waiting = true;
                lastSent = DateTime.UtcNow;
            }
            device.SendMsg(command, device.stdTimeout);
        }
    }
}
