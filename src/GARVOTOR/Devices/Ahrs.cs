using System.Numerics;
using Comms;

namespace GARVOTOR.Devices
{
    /// <summary>
    /// The orientation sensor of a device: keeps the orientation of each status reply, decodes the
    /// IMU data and calibration replies, and sends the IMU commands with the codes it is handed.
    /// </summary>
    public class Ahrs
    {
        private readonly GarvotorDevice device;
        private readonly int getImuData, getImuCal, setGyroBias, setAccelBias, setMagBias, autoAccelBias, autoGyroBias;

        public float heading, pitch, roll;
        public float q0, q1, q2, q3;
        public Vector3 gyro, accel, mag;
        public Vector3 gyroBias, accelBias, magBias;

        public Ahrs(GarvotorDevice device, int getImuData, int getImuCal, int setGyroBias, int setAccelBias,
            int setMagBias, int autoAccelBias, int autoGyroBias)
        {
            this.device = device;
            this.getImuData = getImuData;
            this.getImuCal = getImuCal;
            this.setGyroBias = setGyroBias;
            this.setAccelBias = setAccelBias;
            this.setMagBias = setMagBias;
            this.autoAccelBias = autoAccelBias;
            this.autoGyroBias = autoGyroBias;
        }

        public void SetImu(float heading, float pitch, float roll, float q0, float q1, float q2, float q3)
        {
            this.heading = heading;
            this.pitch = pitch;
            this.roll = roll;
            this.q0 = q0;
            this.q1 = q1;
            this.q2 = q2;
            this.q3 = q3;
        }

        /// <summary>
        /// Both replies hold three vectors of three floats: gyro, accelerometer, magnetometer.
        /// Other commands, and shorter replies, are left alone.
        /// </summary>
        public void ProcessReply(int command, byte[] payload)
        {
            if (payload.Length < 36)
                return;
            int index = 0;
            if (command == getImuData)
            {
                gyro = GetVector(payload, ref index);
                accel = GetVector(payload, ref index);
                mag = GetVector(payload, ref index);
            }
            else if (command == getImuCal)
            {
                gyroBias = GetVector(payload, ref index);
                accelBias = GetVector(payload, ref index);
                magBias = GetVector(payload, ref index);
            }
        }

        private static Vector3 GetVector(byte[] payload, ref int index)
        {
            return new Vector3(CommsMgr.GetfloatValue(payload, ref index), CommsMgr.GetfloatValue(payload, ref index),
                CommsMgr.GetfloatValue(payload, ref index));
        }

        public void GetImuData()
        {
            device.SendMsg(getImuData, device.stdTimeout);
        }

        public void GetImuCal()
        {
            device.SendMsg(getImuCal, device.stdTimeout);
        }

        public void SetGyroBias(float x, float y, float z)
        {
            SendVector(setGyroBias, x, y, z);
        }

        public void SetAccelBias(float x, float y, float z)
        {
            SendVector(setAccelBias, x, y, z);
        }

        public void SetMagBias(float x, float y, float z)
        {
            SendVector(setMagBias, x, y, z);
        }

        public void AutoAccelBias()
        {
            device.SendMsg(autoAccelBias, device.stdTimeout);
        }

        public void AutoGyroBias()
        {
            device.SendMsg(autoGyroBias, device.stdTimeout);
        }

        private void SendVector(int command, float x, float y, float z)
        {
            int index = 0;
            byte[] payload = new byte[12];
            CommsMgr.PackFloat(x, payload, ref index);
            CommsMgr.PackFloat(y, payload, ref index);
            CommsMgr.PackFloat(z, payload, ref index);
            device.SendMsg(command, device.stdTimeout, payload);
        }
    }
}
