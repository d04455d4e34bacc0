using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace LidarController.Tests
{
    // Each 2D driver decodes its device's stream into the frame getPoints serves.
    public class Drivers2DTests : IDisposable
    {
        public void Dispose() => Host.CloseDevices();

        /// <summary>
        /// getPoints returns the frame as JSON; the tests compare the decoded LidarPoint2D fields.
        /// </summary>
        static LidarPoint2D[] Points(Lidar2DIOObject l) => JsonConvert.DeserializeObject<LidarPoint2D[]>(l.getPoints());

        /// <summary>
        /// Writes v big-endian, high byte first; only the low 16 bits are kept.
        /// </summary>
        static void BE16(byte[] b, int at, int v) { b[at] = (byte)(v >> 8); b[at + 1] = (byte)v; }

        [Fact]
        public void Ltme02aJoinsBlocksIntoOneRotation()
        {
            Host.Device(2105, s =>
            {
                new StreamReader(s).ReadLine(); // scan/startStreaming
                var w = new StreamWriter(s) { AutoFlush = true };
                for (int round = 0; round < 2; round++)
                    for (int block = 0; block < 8; block++)
                    {
                        // Ten ushort ranges per block in the machine's byte order, 1000 + block *
                        // 10 + i, so block 7, reading 9 is 1079, the value asserted for the last
                        // point.
                        var ranges = Enumerable.Range(0, 10).SelectMany(i => BitConverter.GetBytes((ushort)(1000 + block * 10 + i))).ToArray();
                        // Two rounds of blocks 0 to 7 go out, each a scan/data notification with
                        // one layer of Base64 ranges and intensities.
                        w.WriteLine(JsonConvert.SerializeObject(new
                        {
                            jsonrpc = "2.0", method = "scan/data",
                            @params = new { block, timestamp = 0, layers = new[] { new { ranges = Convert.ToBase64String(ranges), intensities = Convert.ToBase64String(Enumerable.Repeat((byte)50, 10).ToArray()) } } }
                        }));
                    }
                // Keeps the connection open; returning would let the stream close under the
                // driver.
                Thread.Sleep(Timeout.Infinite);
            });
            var lidar = Host.Init<Lidar2DIOObject>("LTME02A", "127.0.0.1");
            lidar.setReflexRange(100);
            // 80 points is 8 blocks of 10, one whole rotation joined from its blocks.
            Host.WaitFor(() => lidar.cachedLidar?.Length == 80);
            var p = Points(lidar);
            Assert.Equal(1079, p[79].d);
            Assert.Equal(270f, p[79].th, 3);
            Assert.Equal(33.75f, p[10].th, 3);
            // The asserted 0.5 equals intensity 50 over the reflex range of 100 set above.
            Assert.Equal(0.5f, p[0].intensity, 3);
        }

        [Fact]
        public void SdkeliBuildsScanFromFourPacketsWithMaskAndReflexRange()
        {
            // Binding port 2112 lets the test catch the start command the driver sends when it
            // starts.
            using var cmd = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2112));
            var lidar = Host.Init<Lidar2DIOObject>("sdkeli", "127.0.0.1");
            // The mask keeps only points between -10 and 10 degrees.
            lidar.setMask(-10, 10);
            lidar.setReflexRange(100);
            var from = new IPEndPoint(IPAddress.Any, 0);
            var start = new byte[] { 0xfa, 0x5a, 0xa5, 0xaa, 0x00, 0x02, 0x01, 0x01 };
            cmd.Client.ReceiveTimeout = 5000;
            Assert.Equal(start, cmd.Receive(ref from));
            // A packet cut short restarts the driver's loop, which binds its port again and resends
            // the start command.
            Host.WithoutGC(() =>
            {
                Host.Send(25555, new byte[4]);
                Assert.Equal(start, cmd.Receive(ref from));
            });
            // The device sends scan after scan.
            int scan = 7;
            // Sends whole scans until a frame appears, giving up after scan 19; each scan is four
            // packets, fid 0 to 3.
            for (; lidar.cachedLidar == null && scan < 20; scan++)
                for (int fid = 0; fid < 4; fid++)
                {
                    // fid 0 and 2 carry 541 readings and fid 1 and 3 carry 270, so distances from
                    // fid 0 and 1 total 811; fid 2 and 3 fill every reading with 50.
                    var b = new byte[12 + 541 * 2];
                    BE16(b, 8, scan);
                    b[11] = (byte)fid;
                    for (int j = 0; j < (fid % 2 == 0 ? 541 : 270); j++)
                        BE16(b, 12 + j * 2, fid < 2 ? (j == 405 ? 40000 : 2000 + j) : 50);
                    Host.Send(25555, b);
                    Thread.Sleep(50);
                }
            // scan was incremented past the last scan sent, so scan - 1 is that last one.
            Host.WaitFor(() => lidar.cachedLidar != null && lidar.scanC == scan - 1);
            var p = Points(lidar);
            Assert.All(p, q => Assert.InRange(q.th, -10f, 10f));
            // With th = index / 811 * 270 - 135, the mask keeps indices 376 to 435, which is 60
            // points.
            Assert.Equal(60, p.Length);
            var far = p.Single(q => q.d == 0); // 405th reading, over 30 m
            Assert.Equal(405 / 811f * 270 - 135, far.th, 3);
            Assert.Equal(0.5f, far.intensity, 3);
        }

        [Fact]
        public void SicknanoOutputsPreviousScanWhenCounterChanges()
        {
            // The driver takes the port number itself as its argument.
            int port = Host.FreeUdpPort();
            var lidar = Host.Init<Lidar2DIOObject>("sicknano", port);
            Host.Stream(port, n =>
            {
                int id = n + 1;
                var msg = new byte[60 + 4 + 30 * 4];
                // The scan counter runs four ahead of the packet id; a changed counter is what
                // releases the previous scan.
                BitConverter.GetBytes(id + 4).CopyTo(msg, 20); // scan counter
                BitConverter.GetBytes((short)44).CopyTo(msg, 36);
                BitConverter.GetBytes((short)16).CopyTo(msg, 38);
                BitConverter.GetBytes(10 << 22).CopyTo(msg, 44 + 8);
                BitConverter.GetBytes(1 << 21).CopyTo(msg, 44 + 12);
                BitConverter.GetBytes((short)60).CopyTo(msg, 40);
                BitConverter.GetBytes((short)124).CopyTo(msg, 42);
                BitConverter.GetBytes(30).CopyTo(msg, 60);
                for (int i = 0; i < 30; i++)
                {
                    BitConverter.GetBytes((short)(1000 + i)).CopyTo(msg, 64 + 4 * i);
                    msg[64 + 4 * i + 2] = 200;
                }
                // Header of 24 bytes with the message length at byte 8 and the packet id at byte
                // 12, followed by the message.
                var pck = new byte[24 + msg.Length];
                BitConverter.GetBytes(msg.Length).CopyTo(pck, 8);
                BitConverter.GetBytes(id).CopyTo(pck, 12);
                msg.CopyTo(pck, 24);
                return pck;
            }, () => lidar.cachedLidar?.Length == 30);
            var p = Points(lidar);
            // Reading 29 carries 1000 + 29.
            Assert.Equal(1029, p[29].d);
            Assert.Equal(10 + 29 * 0.5f, p[29].th, 3);
        }

        [Fact]
        public void SiminicsClosesFrameOnYawWrapAndCapturesIt()
        {
            int port = Host.FreeUdpPort();
            // Address and port go in one "host:port" argument.
            var lidar = Host.Init<Lidar2DIOObject>("Siminics", "127.0.0.1:" + port);
            var dir = Host.TempDir();
            lidar.fname = dir;
            // Capture is switched on before any data arrives, so the frame closed below is written
            // to fname.
            lidar.start_capture();
            Thread.Sleep(300); // the driver binds its port on its own thread
            Host.Send(port, new byte[10]); // a packet cut short is skipped, and receiving goes on
            Thread.Sleep(50);
            // Packets 0 to 2 carry records 0 to 35; packet 3 starts again at 0, and that drop
            // closes the frame.
            for (int k = 0; k < 4; k++)
            {
                var b = new byte[124];
                for (int i = 0; i < 12; i++)
                {
                    // Each of the 12 records is 10 bytes, with little-endian fields at offsets 2,
                    // 4 and 7.
                    int n = k == 3 ? i : k * 12 + i;
                    b[i * 10 + 2] = (byte)(n * 100); b[i * 10 + 3] = (byte)(n * 100 >> 8);
                    b[i * 10 + 4] = (byte)(500 + n); b[i * 10 + 5] = (byte)(500 + n >> 8);
                    b[i * 10 + 7] = (byte)(600 + n); b[i * 10 + 8] = (byte)(600 + n >> 8);
                }
                Host.Send(port, b);
                Thread.Sleep(50);
            }
            Host.WaitFor(() => lidar.cachedLidar?.Length > 20);
            var p = Points(lidar);
            Assert.Contains(p, q => q.th == 5 && q.d == 1010);
            Assert.Contains(p, q => Math.Abs(q.th - 5.24f) < 1e-3 && q.d == 1210);
            Host.WaitFor(() => Directory.GetFiles(dir, "Lidar-*.lidar").Length > 0);
            // The capture lands inside the folder, and nothing in the parent folder has a name
            // made of the folder's name and a backslash.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dir), Path.GetFileName(dir) + "\\*"));
        }

        [Fact]
        public void Wlr719OutputsAtSector12()
        {
            // Each packet arrives in two pieces; the device drops its first connection after one
            // rotation, and the driver connects again.
            int connections = 0;
            Host.Device(2110, s =>
            {
                int c = Interlocked.Increment(ref connections);
                // Scan numbers start at c * 100, so scanC > 200 in the wait below can only come
                // from the second connection.
                for (int scan = c * 100; ; scan++)
                {
                    // A rotation is 13 packets with idx 0 to 12.
                    for (int idx = 0; idx <= 12; idx++)
                    {
                        var b = new byte[1225];
                        BE16(b, 8, scan);
                        b[18] = (byte)idx;
                        b[21 + 5 * 4 + 2] = 1; b[21 + 5 * 4 + 3] = 128; // d = 3
                        // The 1225-byte packet goes out as 600 bytes and then the rest, so the
                        // driver must join the pieces.
                        s.Write(b, 0, 600);
                        Thread.Sleep(2);
                        s.Write(b, 600, b.Length - 600);
                        Thread.Sleep(5);
                    }
                    if (c == 1) { s.Close(); return; }
                }
            });
            var lidar = Host.Init<Lidar2DIOObject>("WLR719Lidar", "127.0.0.1");
            // 13 * 300 is the size of a whole rotation from packets 0 to 12.
            Host.WaitFor(() => lidar.cachedLidar != null && lidar.scanC > 200 && Points(lidar).Length == 13 * 300);
            var p = Points(lidar);
            Assert.True(p.Length % 300 == 0);
            var d3 = p.Where(q => q.d == 3).Select(q => q.th).ToArray();
            Assert.Contains(0.5f, d3);
            Assert.Contains(d3, th => Math.Abs(th - 360.5f) < 1e-3);
        }

        [Fact]
        public void Hinson2dOutputsFromEleventhRotation()
        {
            // The first connection gets a bad header, which the driver answers by closing it and
            // connecting again; the second is closed by the device, and the driver connects again.
            int connections = 0;
            bool firstClosed = false;
            Host.Device(8080, s =>
            {
                // Each connection begins with an 8-byte request from the driver.
                s.Read(new byte[8], 0, 8);
                int c = Interlocked.Increment(ref connections);
                if (c == 1)
                {
                    s.Write(new byte[16]);
                    s.ReadTimeout = 5000;
                    // A read returning 0 means the driver closed this first connection after the
                    // bad header.
                    firstClosed = s.Read(new byte[1], 0, 1) == 0;
                    return;
                }
                if (c == 2) { s.Close(); return; }
                for (int f = 0; ; f++)
                {
                    var b = new byte[16 + 30 * 4];
                    Encoding.ASCII.GetBytes("HISN").CopyTo(b, 0);
                    // Frame header: "HISN" followed by five big-endian fields, the last three each
                    // 30.
                    BE16(b, 4, 10); BE16(b, 6, 5); BE16(b, 8, 30); BE16(b, 10, 30); BE16(b, 12, 30);
                    for (int i = 0; i < 30; i++)
                    {
                        // Reading 3 is 0xffff, which the driver reports as distance 0.
                        BitConverter.GetBytes((ushort)(i == 3 ? 0xffff : 700 + i)).CopyTo(b, 16 + i * 4);
                        BitConverter.GetBytes((short)9).CopyTo(b, 18 + i * 4);
                    }
                    s.Write(b, 0, b.Length);
                    Thread.Sleep(10);
                }
            });
            var lidar = Host.Init<Lidar2DIOObject>("Hinson2D");
            // This driver is given no address at init; Start takes it and is reached by
            // reflection.
            Host.Call(lidar, "Start", "127.0.0.1");
            // frame > 11 waits past the eleventh rotation, the first the driver outputs.
            Host.WaitFor(() => lidar.cachedLidar != null && lidar.frame > 11);
            Assert.True(firstClosed);
            var p = Points(lidar);
            Assert.Equal(30, p.Length);
            Assert.Equal(10f, p[0].th, 3);
            // 30 points spread from 10 degrees in 29 steps of 355/29, ending at 365.
            Assert.Equal(10f + 355f / 29 * 29, p[29].th, 2);
            Assert.Equal(0, p[3].d);
            Assert.Equal(729, p[29].d);
        }
    }
}
