using System;
using System.Linq;
using Xunit;

namespace LidarController.Tests
{
    // Each 3D driver decodes its device's packets into the frame get3DPoints serves.
    public class Drivers3DTests
    {
        [Fact]
        public void RsLidarM1PublishesFrameOnSerialJump()
        {
            var lidar = Host.Init<Lidar3DIOObject>("RSLidarM1", "127.0.0.1");
            Host.Stream(6699, n =>
            {
                var b = new byte[1210];
                int sn = (n / 10 % 2) * 1000 + n % 10;
                b[4] = (byte)(sn >> 8); b[5] = (byte)sn;
                int at = 32 + 2; // block 0, point 0: distance, vertical, horizontal, intensity
                b[at] = 0; b[at + 1] = 200;
                b[at + 2] = (32768 + 100) >> 8; b[at + 3] = (32768 + 100) & 255;
                b[at + 4] = (32768 - 500) >> 8; b[at + 5] = (32768 - 500) & 255;
                b[at + 6] = 255;
                return b;
            }, () => lidar.get3DPoints().Length > 0);
            var p = LidarOutput3D.deserialize(lidar.get3DPoints()).points[0];
            Assert.Equal(1000, p.d);
            Assert.Equal(1f, p.altitude, 3);
            Assert.Equal(5f, p.azimuth, 3);
            Assert.Equal(1f, p.intensity, 3);
        }
    }
}
