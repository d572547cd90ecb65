namespace MoxiSdk.Model
{
    /// <summary>
    /// A sensor's raw readings: acceleration and angular rate
    /// </summary>
    public class MxRawData
    {
        public float accX;
        public float accY;
        public float accZ;
        public float gyroX;
        public float gyroY;
        public float gyroZ;
    }
}
