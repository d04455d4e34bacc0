namespace LidarController
{
    // One 3D lidar return: distance (mm), angles in degrees, normalized intensity.
    public struct LidarPoint3D
    {
        public float d, azimuth, altitude, intensity, progression;
        public int ring;
        public long timestamp;
    }

    // One IMU sample, timestamp in milliseconds.
    public struct LidarPoint3DImu
    {
        public long timestamp;
        public float gyroX, gyroY, gyroZ, accX, accY, accZ;
    }
}
