using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CycleGUI;
using CycleGUI.API;
using Newtonsoft.Json;
using Xunit;

namespace LidarController.Tests
{
    public class Output2DTests : IDisposable
    {
        public void Dispose() => Host.CloseDevices();

        // LMS511 telegram: frame id at token 8, start angle, resolution and count at 23-25, then
        // the distances, all hex.
        static byte[] Lms511Scan(int frameId, int n) =>
            Encoding.ASCII.GetBytes("\u0002sRA LMDscandata 0 1 0 0 0 0 " + frameId.ToString("X") +
                string.Concat(Enumerable.Repeat(" 0", 14)) + " 0 1388 " + n.ToString("X") +
                string.Concat(Enumerable.Range(0, n).Select(i => " " + (1000 + i).ToString("X"))) + " \u0003");

        // The first connection answers with an error telegram, which the driver meets by closing it
        // (firstClosed) and connecting again; the second closes mid-telegram; the third serves scans.
        static Lidar2DIOObject StartLms511(Func<bool> pause, Action firstClosed)
        {
            int frameId = 1, connections = 0;
            var dev = Host.Device(0, s =>
            {
                var buf = new byte[64];
                int c = Interlocked.Increment(ref connections);
                if (c < 3)
                {
                    s.Read(buf, 0, buf.Length);
                    s.Write(Encoding.ASCII.GetBytes(c == 1 ? "\u0002sFA 5\u0003" : "\u0002sRA LMDscandata 0 1"));
                    if (c == 2) { s.Close(); return; }
                    s.ReadTimeout = 5000;
                    if (s.Read(buf, 0, buf.Length) == 0) firstClosed();
                    return;
                }
                while (s.Read(buf, 0, buf.Length) > 0)
                {
                    while (pause()) Thread.Sleep(10);
                    var b = Lms511Scan(frameId++, 30);
                    s.Write(b, 0, b.Length);
                    Thread.Sleep(20);
                }
            });
            var port = ((System.Net.IPEndPoint)dev.LocalEndpoint).Port;
            return Host.Init<Lidar2DIOObject>("LMS511", "127.0.0.1:" + port);
        }

        [Fact]
        public void Lms511ScanIsPublishedDrawnCapturedAndReplayed()
        {
            bool pause = false, firstClosed = false;
            var lidar = StartLms511(() => pause, () => firstClosed = true);
            Host.WaitFor(() => lidar.getPoints() != "null");
            Assert.True(firstClosed);
            var pts = JsonConvert.DeserializeObject<LidarPoint2D[]>(lidar.getPoints());
            Assert.Equal(30, pts.Length);
            Assert.Equal(1029, pts[29].d);
            Assert.Equal(14.5f, pts[29].th, 3);
            Assert.True(lidar.checker);

            // Drawing while the panel is open, cleared when it closes.
            lidar.OpenUI(new Terminal());
            var painter = Painter.GetPainter(lidar.Name);
            Host.WaitFor(() => painter.Dots.Count == 30);
            lidar.CloseUI();
            Assert.Empty(painter.Dots);

            // Capture writes one Lidar-NNNNNN.lidar per frame in fname.
            var dir = Host.TempDir();
            lidar.fname = dir;
            lidar.start_capture();
            Host.WaitFor(() => Directory.GetFiles(dir, "Lidar-*.lidar").Length >= 2);
            lidar.stop_capture();
            var file = Directory.GetFiles(dir).OrderBy(f => f).First();
            Assert.Matches(@"Lidar-\d{6}\.lidar$", file);

            // No data past TimeoutThreshold trips the checker watch.
            lidar.TimeoutThreshold = 300;
            pause = true;
            Host.WaitFor(() => !lidar.checker);
            pause = false;

            // The simulator replays the captured file, applying the angle and distance masks.
            // A folder of three files is stepped through first, so the one-file folder starts past
            // its end.
            var replayDir = Host.TempDir();
            File.Copy(file, Path.Combine(replayDir, Path.GetFileName(file)));
            var longDir = Host.TempDir();
            for (int i = 0; i < 3; i++) File.Copy(file, Path.Combine(longDir, i + ".lidar"));
            var sim = Host.Init<Lidar2DIOObject>("SimulateLidar2D");
            sim.setMask(0, 10);
            sim.setMaskDist(0, 1015);
            sim.OpenUI(new Terminal());
            var panel = Host.Get<Panel>(sim, "control");
            panel.Folder = longDir;
            panel.Press("init");
            panel.Press("next");
            panel.Folder = replayDir;
            panel.Press("init");
            var replay = JsonConvert.DeserializeObject<LidarPoint2D[]>(sim.getPoints());
            Assert.Equal(pts.Where(p => p.th <= 10 && p.d <= 1015).Select(p => (p.d, p.th)), replay.Select(p => (p.d, p.th)));
            Assert.Equal(16, replay.Length);
        }

        [Fact]
        public void ViewPageIsServed()
        {
            var page = Encoding.UTF8.GetString(new Lidar2DIOObject().viewPC());
            Assert.Contains("getPoints", page);
        }
    }
}
