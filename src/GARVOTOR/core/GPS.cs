namespace GARVOTOR.core
{
    /// <summary>
    /// The position a program gives a device (its gps property) for the device's log, which
    /// writes it while there is a fix.
    /// </summary>
    public class GPS
    {
        public enum FixQuality
        {
            Invalid = 0,
            Fix = 1,
            DifferentialFix = 2
        }

        public FixQuality fixQuality;
        public double Longitude;
        public double Latitude;
        public double MSLAltitude;
    }
}
