using System;
using System.Linq;
using System.Text;
using System.Threading;
using LidarController.LidarTypes3D;
using Xunit;

namespace LidarController.Tests
{
    // Each 3D driver decodes its device's packets into the frame get3DPoints serves. Rotating
    // devices turn 36 degrees per packet sent every 10 ms of device time, so ten packets make a turn.
    public class Drivers3DTests : IDisposable
    {
        public void Dispose() => Host.CloseDevices();

        static LidarOutput3D Frame(Lidar3DIOObject l)
        {
            var b = l.get3DPoints();
            return b.Length == 0 ? new LidarOutput3D { points = new LidarPoint3D[0] } : LidarOutput3D.deserialize(b);
        }

        static LidarPoint3D[] Points(Lidar3DIOObject l) => Frame(l).points;

        static void AssertPoint(LidarPoint3D p, float d, float altitude, float azimuth, float intensity)
        {
            Assert.Equal(d, p.d);
            Assert.Equal(altitude, p.altitude, 3);
            Assert.Equal(azimuth, p.azimuth, 3);
            Assert.Equal(intensity, p.intensity, 3);
        }

        // A whole turn: 10 packets of 12 blocks of 32 points, one azimuth per packet, negated.
        static void AssertTurn(Lidar3DIOObject lidar, float d, float altitude, float intensity)
        {
            var p = Points(lidar);
            AssertPoint(p[0], d, altitude, p[0].azimuth, intensity);
            Assert.Equal(Enumerable.Range(0, 10).Select(i => -36f * i), p.Select(q => q.azimuth).Distinct().OrderByDescending(a => a));
        }

        // Device-info packet: motor speed 600 rpm at bytes 8-9, laser 0 at +15 degrees from byte 468.
        static byte[] Difop()
        {
            var b = new byte[1248];
            b[8] = 600 >> 8; b[9] = 600 & 255;
            b[469] = 1500 >> 8; b[470] = 1500 & 255;
            return b;
        }

        // RoboSense-style data packet: 42-byte header, 12 blocks of flag, big-endian azimuth and
        // 32 big-endian distances with an intensity byte each.
        static byte[] Msop(int n, int d, byte intensity)
        {
            var b = new byte[1248];
            int azimuth = n % 10 * 3600;
            for (int blk = 0; blk < 12; blk++)
            {
                int at = 42 + blk * 100;
                b[at] = 0xff; b[at + 1] = 0xee;
                b[at + 2] = (byte)(azimuth >> 8); b[at + 3] = (byte)azimuth;
                for (int s = 0; s < 32; s++)
                {
                    b[at + 4 + s * 3] = (byte)(d >> 8); b[at + 5 + s * 3] = (byte)d; b[at + 6 + s * 3] = intensity;
                }
            }
            b[25] = (byte)(n / 100); // seconds; the rest of n * 10 ms is stamped by each driver's format
            return b;
        }

        [Fact]
        public void Helios16SplitsTurnsByPacketTime()
        {
            var lidar = Host.Init<Lidar3DIOObject>("Helios16");
            int msop = Host.FreeUdpPort(), difop = Host.FreeUdpPort();
            Host.Set(lidar, "_msopPort", msop);
            Host.Set(lidar, "_difopPort", difop);
            Host.Call(lidar, "Start", "127.0.0.1");
            Host.Stream(msop, n =>
            {
                if (n % 20 == 0) Host.Send(difop, Difop());
                var b = Msop(n, 2000, 128);
                BitConverter.GetBytes(n % 100 * 10000).Reverse().ToArray().CopyTo(b, 26); // microseconds
                return b;
            }, () => Points(lidar).Length == 3840);
            AssertTurn(lidar, 1000, 15, 0.5f);
        }

        // The device clock reads day 26, whose milliseconds exceed an int.
        [Fact]
        public void RsLidar16SplitsTurnsByPacketTimeLateInMonth()
        {
            var lidar = Host.Init<Lidar3DIOObject>("RSLidar16", "127.0.0.1");
            int msop = Host.FreeUdpPort();
            Host.Set(lidar, "msopPort", msop);
            Host.Stream(msop, n =>
            {
                if (n % 20 == 0) Host.Send(7788, Difop());
                var b = Msop(n, 200, 9);
                b[22] = 26;
                b[26] = (byte)(n % 100 * 10 >> 8); b[27] = (byte)(n % 100 * 10); // milliseconds
                return b;
            }, () => Points(lidar).Length == 3840);
            AssertTurn(lidar, 1000, -15, 9);
        }

        [Fact]
        public void LeishenC16PublishesFromTenthTurn()
        {
            var lidar = Host.Init<LeishenC16>("LeishenC16");
            lidar.Start("127.0.0.1");
            // Device info goes out until a frame passes waitDifop; later speed rechecks wait.
            int sent = 0;
            long waitDifop = 0;
            byte[] Packet(int _)
            {
                int n = sent++;
                if (lidar.frame <= waitDifop && n % 20 == 0) Host.Send(2369, Difop());
                var b = new byte[1212];
                int azimuth = n % 10 * 3600;
                for (int blk = 0; blk < 12; blk++)
                {
                    // Halfway through a turn, block 0 reads 350 degrees, a turn behind: it is dropped.
                    int a = n % 10 == 5 && blk == 0 ? 35000 : azimuth;
                    b[blk * 100 + 2] = (byte)a; b[blk * 100 + 3] = (byte)(a >> 8);
                    for (int s = 0; s < 32; s++)
                    {
                        b[blk * 100 + 4 + s * 3] = 250; b[blk * 100 + 6 + s * 3] = 64;
                    }
                }
                new byte[] { 26, 12, 25, 8, (byte)(n / 6000), (byte)(n / 100 % 60) }.CopyTo(b, 1200);
                BitConverter.GetBytes(n % 100 * 10000000).CopyTo(b, 1206); // nanoseconds
                return b;
            }
            Host.Stream(2368, Packet, () => Points(lidar).Length == 3840 - 32);
            Assert.True(lidar.frame >= 12);
            AssertTurn(lidar, 1000, -15, 0.25f);

            // A dual-return packet while a speed recheck waits for device info: the driver closes
            // its sockets and starts over.
            int scan = lidar.scanC;
            Host.Stream(2368, Packet, () => lidar.scanC / 10 > scan / 10 + 1);
            var dual = Packet(0);
            dual[1210] = 57;
            Host.Send(2368, dual);
            waitDifop = lidar.frame;
            Host.Stream(2368, Packet, () => lidar.frame > waitDifop + 2);
        }

        [Fact]
        public void Wlr720PublishesWhenFrameNumberChangesScaledByReflexRange()
        {
            var lidar = Host.Init<WLR720Lidar>("WLR720Lidar");
            int port = Host.FreeUdpPort();
            lidar.SetHostIpAndPort("127.0.0.1", port);
            lidar.setReflexRange(200);
            lidar.Start("127.0.0.1");
            Host.Stream(port, n =>
            {
                var b = new byte[1253];
                b[0] = 0xff; b[1] = 0xdd; b[2] = 16; b[3] = 1; b[4] = 18;
                for (int blk = 0; blk < 18; blk++)
                {
                    BitConverter.GetBytes((ushort)(blk * 100)).CopyTo(b, 5 + blk * 66);
                    for (int c = 0; c < 16; c++)
                    {
                        BitConverter.GetBytes((ushort)250).CopyTo(b, 7 + blk * 66 + c * 4);
                        b[10 + blk * 66 + c * 4] = 100;
                    }
                }
                b[1196] = (byte)(n / 2); // frame number, two packets each
                return b;
            }, () => Points(lidar).Length == 576);
            var p = Points(lidar);
            AssertPoint(p[0], 1000, 14, 0, 0.5f);
            AssertPoint(p[17 * 16 + 15], 1000, -16, -17, 0.5f);
        }

        [Fact]
        public void OusterReadsConfigurationThenPublishesOnThirdFrameId()
        {
            // The intrinsics reply comes in two pieces. Packets cut short make the driver read the
            // configuration again and bind its port anew; whole packets follow from then on.
            int port = Host.FreeUdpPort(), connections = 0;
            Host.Device(7501, s =>
            {
                Interlocked.Increment(ref connections);
                var buf = new byte[256];
                int got;
                while ((got = s.Read(buf, 0, buf.Length)) > 0)
                {
                    var reply = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buf, 0, got).StartsWith("get_config_param")
                        ? "{\"udp_port_lidar\":" + port + ",\"lidar_mode\":\"1024x10\"}\n"
                        : "{\"lidar_origin_to_beam_origin_mm\":1,\"beam_altitude_angles\":[10,-10],\"beam_azimuth_angles\":[1,2]}\n");
                    s.Write(reply, 0, 20);
                    Thread.Sleep(50);
                    s.Write(reply, 20, reply.Length - 20);
                }
            });
            var lidar = Host.Init<Lidar3DIOObject>("Ouster", "127.0.0.1");
            Host.WithoutGC(() => Host.Stream(port, n =>
            {
                if (connections < 2) return new byte[8];
                var b = new byte[16 * 44];
                for (int col = 0; col < 16; col++)
                {
                    BitConverter.GetBytes((short)256).CopyTo(b, col * 44 + 8); // a quarter turn
                    BitConverter.GetBytes((short)(n + 1)).CopyTo(b, col * 44 + 10);
                    BitConverter.GetBytes(1000).CopyTo(b, col * 44 + 16);
                    b[col * 44 + 20] = 7;
                    BitConverter.GetBytes(2000).CopyTo(b, col * 44 + 28);
                }
                return b;
            }, () => connections >= 2 && Points(lidar).Length > 0));
            var p = Points(lidar);
            Assert.Equal(32, p.Length);
            AssertPoint(p[0], 1000, 10, 269, 7);
            AssertPoint(p[1], 2000, -10, 268, 0);
        }

        // Each frame goes out with the next tick; a step other than one raises the skip toast.
        [Fact]
        public void RsLidarM1PublishesFrameOnSerialJumpWithRisingTick()
        {
            var console = Console.Out;
            var toasts = new System.IO.StringWriter();
            Console.SetOut(System.IO.TextWriter.Synchronized(toasts));
            try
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
                }, () => Frame(lidar).tick >= 3);
                AssertPoint(Points(lidar)[0], 1000, 1, 5, 1);
                Assert.DoesNotContain(lidar.Name + " has skipped", toasts.ToString());
            }
            finally { Console.SetOut(console); }
        }
    }
}
