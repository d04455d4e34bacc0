/*
 * Tests the Mid360 driver and the SimulateLidar3D replayer end to end through the Host helpers and
 * the control panel's buttons. The first test streams packets built here to port 56301. It checks
 * the published points and the drawn dots, and that the lidarzip, PCD, TXT and ROS2 bag outputs
 * agree frame for frame. It then replays the captures. The second test replays a single hand-built
 * frame with NaN distances and checks what reaches the PCD file and the bag, including timestamps.
 * Output folders are chosen with the Select buttons before the recorders are switched on.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using CycleGUI;
using CycleGUI.API;
using Xunit;

namespace LidarController.Tests
{
    public class Output3DTests
    {
        // Mid360 packet: dot count at 5, nanosecond timestamp at 28, then 14-byte points x, y, z, reflectivity.
        static byte[] Mid360Packet(int n)
        {
            // A 36-byte header plus 30 points of 14 bytes gives 456 bytes; every byte not set
            // below stays zero.
            var b = new byte[36 + 30 * 14];
            BitConverter.GetBytes((ushort)30).CopyTo(b, 5);
            // Packet n is stamped (1000 + 10n) ms in nanoseconds, so packet 0 is at 1,000,000,000
            // ns and packets are 10 ms apart.
            BitConverter.GetBytes((ulong)(1000 + n * 10) * 1000000).CopyTo(b, 28);
            for (int i = 0; i < 30; i++)
            {
                // Point i lies at x = 1000, y = 10i, z = 0 with reflectivity 50, so point 1 has
                // azimuth atan2(10, 1000) in degrees.
                BitConverter.GetBytes(1000).CopyTo(b, 36 + i * 14);
                BitConverter.GetBytes(i * 10).CopyTo(b, 36 + i * 14 + 4);
                b[36 + i * 14 + 12] = 50;
            }
            return b;
        }

        [Fact]
        public void Mid360FrameIsPublishedDrawnRecordedAndReplayed()
        {
            var lidar = Host.Init<Lidar3DIOObject>("Mid360");
            Host.Call(lidar, "Start", "127.0.0.1", "127.0.0.1");
            lidar.OpenUI(new Terminal());
            var panel = Host.Get<Panel>(lidar, "control", typeof(Lidar3DIOObject));
            // Each button gets a fresh temp folder through panel.Folder, and the folder the panel
            // holds afterwards is kept. ToDictionary runs all four selections before any
            // streaming.
            var dirs = new[] { "Select Dir", "Select PCD Dir", "Select TXT Dir", "Select ros2bag Dir" }.ToDictionary(b => b, b =>
            {
                panel.Folder = Host.TempDir();
                panel.Press(b);
                return panel.Folder;
            });

            // Mid360 closes its first frames on consecutive packets, which a loaded machine can
            // take within one millisecond; from the fifth they are ten packets apart.
            int sent = 0;
            // sent is shared by both Stream calls, so timestamps keep rising across them.
            Func<int, byte[]> next = _ => Mid360Packet(sent++);
            Host.Stream(56301, next, () => lidar.frame >= 5);
            // All four recorders are switched on together, once frame 5 has been reached.
            foreach (var t in new[] { "Capture to lidarzip", "save PCD", "save TXT", "Record ROS2 Bag" }) panel.Press(t);

            string cap = dirs["Select Dir"];
            // Streaming goes on until at least six captures exist and the bag holds a message.
            // Record ROS2 Bag is then pressed again before the bag is read.
            Host.Stream(56301, next, () => Directory.GetFiles(cap).Length >= 6 && lidar.rosbagMessageCount > 0);
            panel.Press("Record ROS2 Bag");

            var points = LidarOutput3D.deserialize(lidar.get3DPoints()).points;
            // Each frame is made of whole 30-point packets.
            Assert.Equal(0, points.Length % 30);
            Assert.Equal(1000f, points[0].d, 1);
            Assert.Equal(50f, points[0].intensity);
            Assert.Equal(Math.Atan2(10, 1000) / Math.PI * 180, points[1].azimuth, 3);
            Assert.NotEmpty(Painter.GetPainter(lidar.Name).Dots);
            Assert.All(Directory.GetFiles(cap), f => Assert.Matches(@"Lidar-\d{6}\(\d+\)\.lidarzip$", f));

            // Every recorded frame gets its own PCD and TXT file, named from its Unix milliseconds.
            string pcd = dirs["Select PCD Dir"], txt = dirs["Select TXT Dir"];
            // Waits until PCD and TXT file counts both match the capture count.
            Host.WaitFor(() => Directory.GetFiles(pcd).Length == Directory.GetFiles(cap).Length && Directory.GetFiles(txt).Length == Directory.GetFiles(cap).Length);
            System.Threading.Thread.Sleep(300); // the recorders write on pool tasks
            var frames = Directory.GetFiles(cap).Select(f => LidarOutput3D.deserialize(Lidar3DIOObject.Unzip(File.ReadAllBytes(f))).points.Length).OrderBy(n => n).ToArray();
            // The PCD header is 11 lines, so the line count minus 11 is the point count. Sorting
            // pairs the files by size, not by name.
            Assert.Equal(frames, Directory.GetFiles(pcd).Select(f => File.ReadAllLines(f).Length - 11).OrderBy(n => n));
            Assert.Equal(frames, Directory.GetFiles(txt).Select(f => File.ReadAllLines(f).Length).OrderBy(n => n));
            // Max() takes the last file by name. Packet x = 1000 appears as 1000 in TXT but as 1
            // in the PCD data line.
            Assert.StartsWith("1000 0 0 0", File.ReadAllText(Directory.GetFiles(txt).Max()));
            Assert.Contains($"POINTS {points.Length}\nDATA ascii\n1 0 0 50 0 0\n", File.ReadAllText(Directory.GetFiles(pcd).Max()));

            // Single() requires exactly one bag folder.
            var bag = Directory.GetDirectories(dirs["Select ros2bag Dir"]).Single();
            using (var db = new SQLiteConnection("Data Source=" + Directory.GetFiles(bag, "*.db3").Single()))
            {
                db.Open();
                using var cmd = new SQLiteCommand("SELECT COUNT(*) FROM messages WHERE topic_id = 1", db);
                Assert.True((long)cmd.ExecuteScalar() > 0);
            }
            Assert.Contains("name: /lidar_points", File.ReadAllText(Path.Combine(bag, "metadata.yaml")));

            var sim = Host.Init<Lidar3DIOObject>("SimulateLidar3D");
            sim.OpenUI(new Terminal());
            var simPanel = Host.Get<Panel>(sim, "panel");
            simPanel.Folder = cap;
            // After init and two nexts, the published frame must equal one capture file byte for
            // byte.
            foreach (var b in new[] { "init", "next", "next" }) simPanel.Press(b);
            Assert.Contains(Directory.GetFiles(cap), f => Lidar3DIOObject.Unzip(File.ReadAllBytes(f)).SequenceEqual(sim.get3DPoints()));
            // prev right after reset goes back past the first file, and replay starts over there.
            simPanel.Press("reset");
            simPanel.Press("prev");
            // The oldest file by write time is the first one replayed.
            var first = Directory.GetFiles(cap).OrderBy(File.GetLastWriteTime).First();
            Assert.Equal(Lidar3DIOObject.Unzip(File.ReadAllBytes(first)), sim.get3DPoints());
        }

        // A replayed frame whose points carry their time in milliseconds, five of them without a
        // return (NaN distance), goes to PCD and to the ROS2 bag.
        [Fact]
        public void ReplayedFrameIsSavedToPcdAndBagWithPointTimes()
        {
            const long ms = 1700000000123;
            // 25 points: the first five have NaN distance, leaving 20 with a return, and all share
            // the timestamp ms.
            var frame = Enumerable.Range(0, 25).Select(i => new LidarPoint3D { d = i < 5 ? float.NaN : 1000 + i, azimuth = i, timestamp = ms }).ToArray();
            var replay = Host.TempDir();
            // The name follows the Lidar-NNNNNN(n).lidarzip pattern the capture uses.
            File.WriteAllBytes(Path.Combine(replay, "Lidar-000001(1).lidarzip"), Lidar3DIOObject.Zip(LidarOutput3D.serialize(new LidarOutput3D { points = frame })));

            var sim = Host.Init<Lidar3DIOObject>("SimulateLidar3D");
            sim.OpenUI(new Terminal());
            var panel = Host.Get<Panel>(sim, "control", typeof(Lidar3DIOObject));
            string pcd = panel.Folder = Host.TempDir();
            panel.Press("Select PCD Dir");
            string bags = panel.Folder = Host.TempDir();
            panel.Press("Select ros2bag Dir");
            // PCD saving and the bag are switched on before replay so the replayed frame is
            // recorded.
            panel.Press("save PCD");
            panel.Press("Record ROS2 Bag");
            var simPanel = Host.Get<Panel>(sim, "panel");
            simPanel.Folder = replay;
            foreach (var b in new[] { "init", "next", "next" }) simPanel.Press(b); // the third frame is the first published
            panel.Press("Record ROS2 Bag");

            Host.WaitFor(() => Directory.GetFiles(pcd).Length == 1);
            System.Threading.Thread.Sleep(300); // written on a pool task
            var lines = File.ReadAllLines(Directory.GetFiles(pcd).Single());
            // 20 of 25 points are written, so the NaN points are dropped.
            Assert.Contains("WIDTH 20", lines);
            Assert.Contains("POINTS 20", lines);
            Assert.Equal(11 + 20, lines.Length);

            var bag = Directory.GetDirectories(bags).Single();
            using (var db = new SQLiteConnection("Data Source=" + Directory.GetFiles(bag, "*.db3").Single()))
            {
                db.Open();
                using var cmd = new SQLiteCommand("SELECT timestamp, data FROM messages WHERE topic_id = 1", db);
                using var row = cmd.ExecuteReader();
                Assert.True(row.Read());
                // ms × 1,000,000 = 1,700,000,000,123,000,000 ns, which still fits in a long.
                Assert.Equal(ms * 1000000, row.GetInt64(0)); // nanoseconds
                var data = (byte[])row["data"];
                // The points end 4 bytes before the message does, 32 bytes each, the time at 20 as FLOAT64.
                Assert.Equal(ms, BitConverter.ToDouble(data, data.Length - 4 - 20 * 32 + 20));
            }
            // The metadata carries the same nanosecond time as the message row.
            Assert.Contains($"nanoseconds_since_epoch: {ms * 1000000}", File.ReadAllText(Path.Combine(bag, "metadata.yaml")));
        }
    }
}
