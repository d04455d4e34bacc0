/*
 * Takes each frame from cachedLidar and cachedImu through Output. Output ignores the first two
 * calls and learns a typical frame length on the tenth. It raises toasts for odd sizes, skipped
 * scan counters or gaps, serializes the frame into lastPost, posts it via so and serves it from
 * get3DPoints. The same call hands the frame to optional recorders: gzip .lidarzip files, PCD and
 * TXT written on thread-pool tasks, and a ROS2 bag whose CDR messages go through a bounded queue
 * to one writer thread that commits SQLite batches. StartRosbagRecording and StopRosbagRecording
 * bracket that thread, and stop completes the queue, joins the thread and rewrites metadata.yaml
 * with real counts. draw repaints only when a new frame array arrives, and OpenUI builds the panel
 * whose toggles drive the recorder flags and directories.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Medulla.Types;

using FundamentalLib;

using static Medulla.Types.IOObjectWebUtility;
using static FundamentalLib.Zalsazo;
using CycleGUI;
using CycleGUI.API;
using static CycleGUI.PanelBuilder;

namespace LidarController
{
    /// <summary>
    /// Each instance keeps one sensor's latest frame, its health counters and its recording state;
    /// counters and flags are public fields, so the panel reads and toggles them directly.
    /// </summary>
    public class Lidar3DIOObject : Medulla.Types.IOObject
    {
        //port can be accessed publicly to shared memory data
        public MemoryMappedFile mf;

        public unsafe byte* rawPtr;

        //contains cached lidar datapoints from DLL
        public LidarPoint3D[] cachedLidar;

        //contains cached IMU data for rosbag recording
        public LidarPoint3DImu[] cachedImu;

        /// <summary>
        /// Last serialized frame built in Output; it is null until the first accepted frame, a case
        /// get3DPoints covers by returning an empty array.
        /// </summary>
        private byte[] lastPost;

        protected bool is3D = false;

        public float ReflexRange = 10000f;

        [IOObjectMonitor]
        public long frame = 0;

        [IOObjectMonitor]
        public long tick = 0;

        [IOObjectMonitor]
        public int scanC = 0;

        //每次发送的点云帧的点个数
        [IOObjectMonitor]
        public int ptlen = 0;

        //两次输出的时间间隔
        [IOObjectMonitor]
        public double interval = 0;

        //连续输出的稳定的点云长度
        [IOObjectMonitor]
        public int typicalLen = 0;

        [IOObjectMonitor(desc = "连接次数")]
        public int ConnectTimes = 0;

        [IOObjectMonitor]
        public bool capturing = false;

        [IOObjectMonitor]
        public bool savePcd = false;

        [IOObjectMonitor]
        public bool saveTxt = false;

        [IOObjectMonitor]
        public bool saveRosbag = false;

        //Rosbag录制相关属性
        private int _rosbagMessageId = 0;
        [IOObjectMonitor(desc = "Rosbag录制中")]
        public bool isRosbagRecording = false;

        [IOObjectMonitor(desc = "Rosbag已录制消息数")]
        public int rosbagMessageCount = 0;

        private long _rosbagStartTime = 0;
        private string _rosbagDbPath = "";

        /// <summary>
        /// Opened by StartRosbagRecording, used by the writer thread for inserts and by
        /// StopRosbagRecording for the final counts after that thread is joined.
        /// </summary>
        private SQLiteConnection _rosbagConnection;
        /// <summary>
        /// Messages waiting for the writer thread: topic id (1 lidar, 2 IMU), timestamp in
        /// nanoseconds, as the bag stores it, and the CDR payload.
        /// </summary>
        private BlockingCollection<(int topicId, long timestamp, byte[] data)> _rosbagQueue;
        private Thread _rosbagWriterThread;
        /// <summary>
        /// Held by Output while it enqueues a frame and by StopRosbagRecording while it clears
        /// isRosbagRecording, so no frame is added once the queue may be completed or released.
        /// </summary>
        private readonly object _rosbagLock = new object();

        /// <summary>
        /// Scan counter of the previous accepted frame; -1 means none yet, so the first frame never
        /// triggers a skip warning.
        /// </summary>
        private int lastScanC = -1;

        /// <summary>
        /// Time of the last accepted frame, set in Output and read by checker; MinValue before any
        /// frame makes checker report a timeout and keeps Output's gap warning from firing on the
        /// first frame.
        /// </summary>
        private DateTime dt = DateTime.MinValue;
        /// <summary>
        /// Remembers that checker already raised its toast, so the toast appears once per outage
        /// rather than on every read; cleared as soon as data arrives in time again.
        /// </summary>
        private bool critical = false;

        [IOObjectWatch(jsAlertTemplate = "${io}雷达超过{TimeoutThreshold}ms无数据", watchVal = true, holdIfAlert = true)]
        public bool checker
        {
            get
            {
                bool res = (DateTime.Now - dt).TotalMilliseconds < TimeoutThreshold;
                if (!res)
                {
                    if (!critical) ToastText($"[Lidar3D] {Name} doesn't produce data for 3s?", Name + "-longP");
                    critical = true;
                }
                else critical = false;
                return res;
            }
        }

        public bool mirror = false;

        /// <summary>
        /// Counts Output calls; the first two are ignored and the tenth fixes typicalLen.
        /// </summary>
        private int outputN = 0;

        /// <summary>
        /// Frame array last drawn; draw compares references against cachedLidar, so only a newly
        /// assigned array triggers a repaint, not edits inside the same array.
        /// </summary>
        private LidarPoint3D[] shownLidar = null;

        /// <summary>
        /// Flips the sign of the scan direction and both scan angles only when the requested mode
        /// differs from the current one, so repeated calls with the same value change nothing; from
        /// mirror=false with ScanStartAngle -360, setMirror(true) gives 360 and a second
        /// setMirror(true) keeps 360.
        /// </summary>
        public void setMirror(bool m)
        {
            ScanAngleSgn *= m == mirror ? 1 : -1;
            ScanStartAngle *= m == mirror ? 1 : -1;
            ScanEndAngle *= m == mirror ? 1 : -1;
            mirror = m;
        }

        public void setMask(int start, int end)
        {
            angleStart = start;
            angleEnd = end;
        }

        public void setReflexRange(float rng)
        {
            ReflexRange = rng;
        }

        [IOObjectWebUtility(type = WebType.API)]
        public byte[] get3DPoints()
        {
            return lastPost ?? System.Array.Empty<byte>();
        }

        #region Movement-Arguments
        [Category("Lidar Data"), Description("")]
        public int ScanAngleSgn { get; set; } = -1;

        [Category("Lidar Data"), Description("")]
        public float ScanStartAngle { get; set; } = -360;

        [Category("Lidar Data"), Description("")]
        public float ScanEndAngle { get; set; } = -360;

        [Category("Lidar Data"), Description("angle start from?")]
        public int angleStart { get; set; } = -360;
        [Category("Lidar Data"), Description("")]
        public int angleEnd { get; set; } = 360;

        #endregion

        /// <summary>
        /// Registry of instances keyed by Name, filled by Output from its third call on; a later
        /// instance with the same Name replaces the earlier entry.
        /// </summary>
        public static Dictionary<string, Lidar3DIOObject> allLidar3Ds = new Dictionary<string, Lidar3DIOObject>();

        /// <summary>
        /// Gzip-compresses in memory; the inner GZipStream is disposed before mso.ToArray so the
        /// compressed tail and gzip trailer are flushed into mso, otherwise the result would be cut
        /// short.
        /// </summary>
        public static byte[] Zip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new System.IO.Compression.GZipStream(mso, System.IO.Compression.CompressionMode.Compress))
                {
                    msi.CopyTo(gs);
                }
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Inverse of Zip: inflates a whole gzip array into memory; input that is not valid gzip
        /// makes GZipStream throw.
        /// </summary>
        public static byte[] Unzip(byte[] bytes)
        {
           using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new System.IO.Compression.GZipStream(msi, System.IO.Compression.CompressionMode.Decompress))
                {
                    gs.CopyTo(mso);
                }
                return mso.ToArray();
            }
        }

        public string fname { get; set; }

        public string pcdfname { get; set; }

        public string txtfname { get; set; }

        public string rosbagfname { get; set; }

        /// <summary>
        /// Compresses and writes the already serialized frame on a thread-pool task so Output does
        /// not wait for the disk; fname cap, frame 12 and scanC 5 give
        /// cap/Lidar-000012(5).lidarzip.
        /// </summary>
        public void CaptureToFile(byte[] bytes)
        {
            string fn = String.Format("{0}/Lidar-{1:D6}({2}).lidarzip", fname, frame, scanC);
            Task.Run(() => { File.WriteAllBytes(fn, Zip(bytes)); });
        }

        /// <summary>
        /// 将点云数据写入TXT（空格分隔的XYZ坐标文本格式）
        /// </summary>
        private void CaptureToTxtFile(LidarPoint3D[] points, string name)
        {
            string fn = txtfname + "/" + name + ".txt";
            Task.Run(() =>
            {
                // The whole file is built in memory and written at once; any failure is caught and
                // logged so it cannot escape the background task.
                try
                {
                    // About 32 characters per point are reserved up front to limit StringBuilder
                    // regrowth.
                    StringBuilder sb = new StringBuilder(points.Length * 32);
                    for (int i = 0; i < points.Length; i++)
                    {
                        LidarPoint3D pt = points[i];
                        float dist = pt.d;
                        // Points with a NaN distance carry no return and are left out, so the file
                        // can have fewer lines than the frame has points.
                        if (float.IsNaN(dist)) continue;

                        // 极坐标→笛卡尔坐标转换（与PCD保持相同算法）
                        double altitude = (pt.altitude / 180f) * Math.PI;
                        double azimuth = (pt.azimuth / 180f) * Math.PI;
                        double cos_alt = Math.Cos(altitude);

                        float x = (float)(dist * cos_alt * Math.Cos(azimuth));
                        float y = (float)(dist * cos_alt * Math.Sin(azimuth));
                        float z = (float)(dist * Math.Sin(altitude));

                        // TXT格式：X Y Z 0
                        sb.Append(x.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        // The R round-trip format with invariant culture keeps full float
                        // precision and a dot decimal separator whatever the machine locale is.
                        sb.Append(" ");
                        sb.Append(y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        sb.Append(" ");
                        sb.Append(z.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        sb.AppendLine(" 0");
                    }
                    File.WriteAllText(fn, sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[CaptureToTxtFile] Failed to write `" + fn + "`: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Writes an ASCII PCD v0.7 file as one unorganized row (HEIGHT 1) on a thread-pool task,
        /// with coordinates converted from mm to metres plus each point's intensity, ring and
        /// timestamp; NaN-distance points are skipped as in the TXT writer, so d=1500, altitude 0,
        /// azimuth 0 writes 1.5 0 0 followed by the other fields.
        /// </summary>
        private void CaptureToPcdFile(LidarPoint3D[] points, string name)
        {
            string fn = pcdfname + "/" + name + ".pcd";
            Task.Run(() =>
            {
                int written = points.Count(p => !float.IsNaN(p.d));
                StringBuilder sb = new StringBuilder(points.Length * 64);
                sb.AppendLine("# .PCD v0.7 - Point Cloud Data file format");
                sb.AppendLine("VERSION 0.7");
                sb.AppendLine("FIELDS x y z intensity ring timestamp");
                sb.AppendLine("SIZE 4 4 4 4 4 8");
                sb.AppendLine("TYPE F F F F I I");
                sb.AppendLine("COUNT 1 1 1 1 1 1");
                sb.AppendLine($"WIDTH {written}");
                sb.AppendLine("HEIGHT 1");
                sb.AppendLine("VIEWPOINT 0 0 0 1 0 0 0");
                sb.AppendLine($"POINTS {written}");
                sb.AppendLine("DATA ascii");
                for (int i = 0; i < points.Length; i++)
                {
                    LidarPoint3D pt = points[i];
                    float dist = pt.d;
                    if (float.IsNaN(dist)) continue;

                    // Convert polar coordinates to Cartesian (in meters for ROS compatibility)
                    double altitude = (pt.altitude / 180f) * Math.PI;
                    double azimuth = (pt.azimuth / 180f) * Math.PI;
                    double cos_alt = Math.Cos(altitude);

                    // Coordinate conversion (including unit conversion mm→m)
                    float x = (float)(dist * cos_alt * Math.Cos(azimuth)) / 1000f;  // → meters
                    float y = (float)(dist * cos_alt * Math.Sin(azimuth)) / 1000f;
                    float z = (float)(dist * Math.Sin(altitude)) / 1000f;

                    // Output full fields: x, y, z, intensity, ring, timestamp (space-separated)
                    sb.Append(x.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.Append(y.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.Append(z.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.Append(pt.intensity.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.Append(pt.ring.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    sb.Append(' ');
                    sb.AppendLine(pt.timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                File.WriteAllText(fn, sb.ToString(), Encoding.ASCII);
            });
        }

        #region Rosbag录制功能

        /// <summary>
        /// 启动Rosbag录制
        /// </summary>
        public void StartRosbagRecording()
        {
            // Starting twice is a no-op; an open bag keeps its connection, queue and thread.
            if (isRosbagRecording) return;

            // 输出路径为空则不录制
            if (string.IsNullOrWhiteSpace(rosbagfname))
            {
                Console.WriteLine("[Rosbag] 录制目录未设置");
                return;
            }

            try
            {
                // 创建录制目录
                string timestampStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Each start makes a fresh rosbag2_<yyyyMMdd_HHmmss> folder under rosbagfname
                // holding a single _0.db3 file, the rosbag2 directory layout.
                string rosbagDir = Path.Combine(rosbagfname, "rosbag2_" + timestampStr);
                Directory.CreateDirectory(rosbagDir);

                // 创建数据库文件路径 (rosbag2_YYYYMMDD_HHMMSS_0.db3)
                string dbPath = Path.Combine(rosbagDir, "rosbag2_" + timestampStr + "_0.db3");
                // Kept so StopRosbagRecording can find the folder where it rewrites metadata.yaml.
                _rosbagDbPath = dbPath;

                // 创建SQLite连接 - 使用WAL模式提高写入性能
                _rosbagConnection = new SQLiteConnection($"Data Source={dbPath}");
                _rosbagConnection.Open();

                // 配置SQLite性能优化
                using (var pragmaCmd = _rosbagConnection.CreateCommand())
                {
                    // WAL with synchronous=NORMAL avoids a disk sync on every committed batch; the
                    // database stays consistent, though the last commits can be lost on power
                    // failure.
                    pragmaCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
                    pragmaCmd.ExecuteNonQuery();
                }

                // 创建Rosbag2 schema（schema版本4，Humble兼容）
                using (SQLiteCommand cmd = new SQLiteCommand(_rosbagConnection))
                {
                    // Topic ids 1 and 2 created here are the ids the Append methods enqueue and
                    // StopRosbagRecording counts, so a change on one side needs the others too;
                    // each start uses a new file, so the plain INSERTs into schema and topics
                    // never meet existing rows.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS schema (
                            schema_version INTEGER PRIMARY KEY,
                            ros_distro TEXT NOT NULL
                        );
                        INSERT INTO schema (schema_version, ros_distro) VALUES (4, 'humble');

                        CREATE TABLE IF NOT EXISTS topics (
                            id INTEGER PRIMARY KEY,
                            name TEXT NOT NULL,
                            type TEXT NOT NULL,
                            serialization_format TEXT NOT NULL,
                            offered_qos_profiles TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS messages (
                            id INTEGER PRIMARY KEY,
                            topic_id INTEGER NOT NULL,
                            timestamp INTEGER NOT NULL,
                            data BLOB NOT NULL
                        );

                        INSERT INTO topics (id, name, type, serialization_format, offered_qos_profiles)
                        VALUES (1, '/lidar_points', 'sensor_msgs/msg/PointCloud2', 'cdr', '');

                        INSERT INTO topics (id, name, type, serialization_format, offered_qos_profiles)
                        VALUES (2, '/imu', 'sensor_msgs/msg/Imu', 'cdr', '');
                    ";
                    cmd.ExecuteNonQuery();
                }

                // 生成 metadata.yaml（Humble格式）
                string metadataPath = Path.Combine(rosbagDir, "metadata.yaml");
                // A placeholder metadata.yaml with zero counts and times is written now so the
                // folder holds one even if stop never runs; StopRosbagRecording overwrites it.
                string metadataContent = GenerateMetadataYaml(timestampStr, Path.GetFileName(dbPath), 0, 0, 0, 0);
                File.WriteAllText(metadataPath, metadataContent, Encoding.UTF8);

                _rosbagMessageId = 0;
                rosbagMessageCount = 0;
                _rosbagStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // 后台写盘线程
                _rosbagQueue = new BlockingCollection<(int topicId, long timestamp, byte[] data)>(512);
                _rosbagWriterThread = new Thread(RosbagWriterLoop)
                {
                    IsBackground = true,
                    Name = "RosbagWriter-" + Name,
                    Priority = ThreadPriority.BelowNormal
                };
                // The flag is set before the thread starts; the Append methods check it first, and
                // the writer only needs the queue, which already exists at this point.
                isRosbagRecording = true;
                _rosbagWriterThread.Start();

                Console.WriteLine($"[Rosbag] 开始录制: {dbPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Rosbag] 启动录制失败: {ex.Message}");
                // On any failure the connection is released and the flag stays false; a folder or
                // file created before the failure stays on disk.
                _rosbagConnection?.Dispose();
                _rosbagConnection = null;
                isRosbagRecording = false;
            }
        }

        /// <summary>
        /// 写盘线程：从队列取消息，按批写入数据库
        /// </summary>
        private void RosbagWriterLoop()
        {
            // Batches up to 20 messages: the consuming enumerator blocks for the first one, then
            // TryTake drains what is already queued without waiting, so a slow trickle is written
            // one message per transaction while bursts are grouped.
            var batch = new List<(int topicId, long timestamp, byte[] data)>(20);
            try
            {
                // The loop ends only once CompleteAdding has been called and the queue is empty,
                // which is how StopRosbagRecording gets queued messages onto disk before it reads
                // counts.
                foreach (var item in _rosbagQueue.GetConsumingEnumerable())
                {
                    batch.Add(item);
                    while (batch.Count < 20 && _rosbagQueue.TryTake(out var next))
                    {
                        batch.Add(next);
                    }
                    FlushBatch(batch);
                    batch.Clear();
                }
                if (batch.Count > 0) FlushBatch(batch);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Rosbag] 写盘线程异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 在一个事务中批量写入消息
        /// </summary>
        private void FlushBatch(List<(int topicId, long timestamp, byte[] data)> batch)
        {
            // A null connection means recording never opened or has already closed; an empty batch
            // needs no transaction.
            if (_rosbagConnection == null || batch.Count == 0) return;

            try
            {
                // One transaction and one prepared command per batch; parameters are bound once
                // and only their values change per row.
                using (SQLiteTransaction tx = _rosbagConnection.BeginTransaction())
                using (SQLiteCommand cmd = _rosbagConnection.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO messages (id, topic_id, timestamp, data) VALUES (@id, @tid, @ts, @data)";
                    SQLiteParameter idParam = cmd.Parameters.Add("@id", DbType.Int32);
                    SQLiteParameter topicParam = cmd.Parameters.Add("@tid", DbType.Int32);
                    SQLiteParameter tsParam = cmd.Parameters.Add("@ts", DbType.Int64);
                    SQLiteParameter dataParam = cmd.Parameters.Add("@data", DbType.Binary);
                    cmd.Prepare();

                    foreach (var (topicId, timestamp, data) in batch)
                    {
                        // Row ids continue from _rosbagMessageId, which start resets to 0, so the
                        // first stored message gets id 1; an id is used up even when its batch is
                        // not committed.
                        idParam.Value = ++_rosbagMessageId;
                        topicParam.Value = topicId;
                        tsParam.Value = timestamp;
                        dataParam.Value = data;
                        cmd.ExecuteNonQuery();
                    }

                    tx.Commit();
                    // The counter moves only after commit, so rosbagMessageCount reflects rows
                    // actually stored; a failed batch is logged and its messages are not retried.
                    rosbagMessageCount += batch.Count;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Rosbag] 批量写入失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 停止Rosbag录制
        /// </summary>
        public void StopRosbagRecording()
        {
            // Stopping when not recording is a no-op.
            if (!isRosbagRecording) return;

            // Cleared first, under the lock Output enqueues in, so no frame is added once the queue
            // is being completed.
            lock (_rosbagLock) isRosbagRecording = false;

            try
            {
                // 等待写盘线程写完队列
                _rosbagQueue?.CompleteAdding();
                // Waits for the writer to drain the queue and exit before the connection is queried
                // and closed.
                _rosbagWriterThread?.Join();

                // 统计各topic消息数和实际时间戳范围
                int lidarCount = 0;
                int imuCount = 0;
                long minTimestamp = 0L;
                long maxTimestamp = 0L;

                // 先统计再关闭连接
                using (SQLiteCommand cmd = _rosbagConnection.CreateCommand())
                {
                    // Counts come from the table rather than rosbagMessageCount so they can be
                    // split by topic: topic 1 feeds lidarCount, topic 2 imuCount, and other ids
                    // are ignored.
                    cmd.CommandText = "SELECT topic_id, COUNT(*) as count FROM messages GROUP BY topic_id";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int tid = reader.GetInt32(0);
                            int cnt = reader.GetInt32(1);
                            if (tid == 1) lidarCount = cnt;
                            else if (tid == 2) imuCount = cnt;
                        }
                    }
                }

                // 从实际数据获取时间范围
                using (SQLiteCommand cmd = _rosbagConnection.CreateCommand())
                {
                    cmd.CommandText = "SELECT MIN(timestamp), MAX(timestamp) FROM messages";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // The bag stores nanoseconds, taken back to milliseconds here. MIN and MAX
                        // return NULL on an empty table; the timestamps then stay 0, and so does
                        // the duration below.
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            minTimestamp = reader.GetInt64(0) / 1_000_000;
                            maxTimestamp = reader.GetInt64(1) / 1_000_000;
                        }
                    }
                }

                _rosbagConnection?.Close();
                _rosbagConnection?.Dispose();
                _rosbagConnection = null;

                // 更新 metadata.yaml 为 Humble 格式（使用实际时间戳）
                string rosbagDir = Path.GetDirectoryName(_rosbagDbPath);
                if (!string.IsNullOrEmpty(rosbagDir))
                {
                    // Duration in ms from the first to the last stored timestamp; 1000 and 3500
                    // give 2500, which GenerateMetadataYaml turns into 2500000000 ns.
                    long duration = maxTimestamp > minTimestamp ? (maxTimestamp - minTimestamp) : 0;
                    string metadataPath = Path.Combine(rosbagDir, "metadata.yaml");
                    string metadataContent = GenerateMetadataYaml(
                        Path.GetFileName(rosbagDir),
                        Path.GetFileName(_rosbagDbPath),
                        duration,
                        minTimestamp,
                        lidarCount,
                        imuCount);
                    File.WriteAllText(metadataPath, metadataContent, Encoding.UTF8);
                }

                Console.WriteLine($"[Rosbag] 停止录制，共 {rosbagMessageCount} 条消息");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Rosbag] 停止录制失败: {ex.Message}");
            }
            finally
            {
                // Released on every path, success or failure; StartRosbagRecording always creates
                // a fresh queue and thread.
                _rosbagQueue?.Dispose();
                _rosbagQueue = null;
                _rosbagWriterThread = null;
            }
        }

        /// <summary>
        /// 添加点云数据到Rosbag写盘队列
        /// </summary>
        private void AppendPointCloudToRosbag(LidarPoint3D[] points)
        {
            // Returns silently when recording is off or the queue is completing, which covers
            // frames arriving while StopRosbagRecording runs.
            if (!isRosbagRecording || _rosbagQueue == null || _rosbagQueue.IsAddingCompleted) return;

            // 将LidarPoint3D[]序列化为PointCloud2格式
            byte[] pointCloudData = SerializePointCloud2(points);
            // The first point's timestamp is taken as milliseconds; an empty frame falls back to
            // the current UTC time in ms. The bag stores it in nanoseconds.
            long timestamp = points.Length > 0 ? points[0].timestamp : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            if (!_rosbagQueue.TryAdd((1, timestamp * 1_000_000, pointCloudData))) // /lidar_points topic
                Console.WriteLine("[Rosbag] 队列已满，丢弃一帧点云");
        }

        /// <summary>
        /// 添加IMU数据到Rosbag写盘队列
        /// </summary>
        private void AppendImuToRosbag(LidarPoint3DImu[] imuData)
        {
            if (!isRosbagRecording || _rosbagQueue == null || _rosbagQueue.IsAddingCompleted || imuData == null || imuData.Length == 0) return;

            foreach (var imu in imuData)
            {
                byte[] imuSerialized = SerializeImu(imu);

                // Stops at the first full-queue rejection, so the remaining IMU samples of that
                // frame are dropped along with it.
                if (!_rosbagQueue.TryAdd((2, imu.timestamp * 1_000_000, imuSerialized))) // /imu topic
                {
                    Console.WriteLine("[Rosbag] 队列已满，丢弃一帧IMU");
                    break;
                }
            }
        }

        /// <summary>
        /// 生成Rosbag2 Humble格式metadata.yaml内容
        /// </summary>
        private string GenerateMetadataYaml(string timestampOrFileName, string dbFileName,
            long durationMs, long startTimeMs, int lidarCount, int imuCount)
        {
            // Inputs are in milliseconds and become nanoseconds, so startTimeMs 12345 gives
            // 12345000000; doubled braces in the interpolated string emit a literal {} for
            // custom_data, and dbFileName fills both files.path and relative_file_paths.
            int totalCount = lidarCount + imuCount;
            long durationNs = durationMs * 1_000_000;
            long startNs = startTimeMs * 1_000_000;
            return $@"rosbag2_bagfile_information:
  compression_format: ''
  compression_mode: ''
  custom_data: {{}}
  duration:
    nanoseconds: {durationNs}
  files:
    - duration:
        nanoseconds: {durationNs}
      message_count: {totalCount}
      path: {dbFileName}
      starting_time:
        nanoseconds_since_epoch: {startNs}
  message_count: {totalCount}
  relative_file_paths:
    - {dbFileName}
  ros_distro: humble
  starting_time:
    nanoseconds_since_epoch: {startNs}
  storage_identifier: sqlite3
  topics_with_message_count:
    - message_count: {lidarCount}
      topic_metadata:
        name: /lidar_points
        offered_qos_profiles: ''
        serialization_format: cdr
        type: sensor_msgs/msg/PointCloud2
        type_description_hash: RIHS01
    - message_count: {imuCount}
      topic_metadata:
        name: /imu
        offered_qos_profiles: ''
        serialization_format: cdr
        type: sensor_msgs/msg/Imu
        type_description_hash: RIHS01
  version: 8
";
        }

        /// <summary>
        /// 将LidarPoint3D[]序列化为PointCloud2格式 (CDR)
        /// 使用 XYZ + 强度 + 环 + 时间戳 字段
        /// </summary>
        private byte[] SerializePointCloud2(LidarPoint3D[] points)
        {
            // NaN-distance points are removed first, so width, row_step and data_size all count
            // only the points written; 100 valid points give 3200 bytes.
            var validPoints = points.Where(p => !float.IsNaN(p.d)).ToArray();
            int pointCount = validPoints.Length;
            int pointStep = 32; // x,y,z(3*4) + intensity(4) + ring(4) + timestamp(8) + padding(4) = 32
            int totalDataSize = pointCount * pointStep;

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Header
                bw.Write((byte)0x00); // representation_type
                bw.Write((byte)0x01); // CDR encapsulation version
                bw.Write((ushort)0);  // options_flag

                // ROS2 Header
                long ts = (points.Length > 0 ? points[0].timestamp : 0);
                // The stamp uses the first point's timestamp even when that point was filtered
                // out, and 0 for an empty frame.
                WriteRosHeader(bw, ts, "lidar");

                // Width, height
                bw.Write((uint)1);        // height = 1 (unidimensional cloud)
                bw.Write((uint)pointCount); // width = point count

                // 字段定义 (x, y, z, intensity, ring, timestamp)
                WritePointFields(bw);

                // is_bigendian, point_step, row_step, data_size, is_dense
                bw.Write((byte)0x00); // is_bigendian = false

                // Align to 4-byte boundary
                while (bw.BaseStream.Position % 4 != 0) bw.Write((byte)0x00);

                // Before point_step the stream is padded to a 4-byte boundary counted from the
                // stream start, which includes the 4-byte encapsulation header.
                bw.Write((uint)pointStep); // point_step
                // With height 1 the single row holds every point, so row_step equals data_size.
                bw.Write((uint)totalDataSize); // row_step
                bw.Write((uint)totalDataSize); // data_size

                // Point data (XYZ + intensity + ring + timestamp)
                foreach (var pt in validPoints)
                {
                    // Same degree-to-radian and spherical conversion as the PCD writer, so bag and
                    // PCD coordinates agree.
                    double altitude = (pt.altitude / 180f) * Math.PI;
                    double azimuth = (pt.azimuth / 180f) * Math.PI;
                    double cos_alt = Math.Cos(altitude);

                    // 单位转换 mm → m
                    float x = (float)(pt.d * cos_alt * Math.Cos(azimuth)) / 1000f;
                    float y = (float)(pt.d * cos_alt * Math.Sin(azimuth)) / 1000f;
                    float z = (float)(pt.d * Math.Sin(altitude)) / 1000f;

                    bw.Write(x);
                    bw.Write(y);
                    bw.Write(z);
                    bw.Write(pt.intensity);
                    bw.Write(pt.ring);
                    bw.Write((double)pt.timestamp);
                    bw.Write((uint)0); // padding
                }

                // Align to 4-byte boundary
                while (bw.BaseStream.Position % 4 != 0) bw.Write((byte)0x00);

                // is_dense = true
                bw.Write((byte)0x01);

                // Final alignment
                while (bw.BaseStream.Position % 4 != 0) bw.Write((byte)0x00);

                // The returned array is the whole message payload, stored as the row's data BLOB.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 序列化IMU消息为CDR格式
        /// </summary>
        private byte[] SerializeImu(LidarPoint3DImu imu)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // Header
                bw.Write((byte)0x00); // representation_type
                bw.Write((byte)0x01); // CDR encapsulation version
                bw.Write((ushort)0);  // options_flag

                // ROS2 Header
                WriteRosHeader(bw, imu.timestamp, "imu");

                // Orientation (quaternion, default identity: 0,0,0,1)
                bw.Write(0.0);
                bw.Write(0.0);
                bw.Write(0.0);
                bw.Write(1.0);

                // Orientation covariance (9 doubles) - default no information
                for (int i = 0; i < 9; i++) bw.Write(i == 0 ? -1.0 : 0.0);

                // Angular velocity
                bw.Write((double)imu.gyroX);
                bw.Write((double)imu.gyroY);
                bw.Write((double)imu.gyroZ);

                // Angular velocity covariance (9 doubles) - default no information
                for (int i = 0; i < 9; i++) bw.Write(0.0);

                // Linear acceleration
                bw.Write((double)imu.accX);
                bw.Write((double)imu.accY);
                bw.Write((double)imu.accZ);

                // Linear acceleration covariance (9 doubles) - default no information
                for (int i = 0; i < 9; i++) bw.Write(0.0);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Splits a millisecond timestamp into sec and nanosec: 12345 ms gives sec 12 and nanosec
        /// 345000000. frame_id is a CDR string made of a length that counts the trailing NUL, the
        /// UTF-8 bytes, the NUL and padding to 4 bytes; lidar gets length 6 and 2 padding bytes.
        /// </summary>
        private void WriteRosHeader(BinaryWriter bw, long timestampMs, string frameId)
        {
            // seconds
            int sec = (int)(timestampMs / 1000);
            bw.Write(sec);
            // nanoseconds
            uint nanosec = (uint)((timestampMs % 1000) * 1_000_000);
            bw.Write(nanosec);
            // frame_id string
            byte[] frameBytes = Encoding.UTF8.GetBytes(frameId);
            bw.Write((uint)(frameBytes.Length + 1));
            bw.Write(frameBytes);
            bw.Write((byte)0x00);
            // Align
            while (bw.BaseStream.Position % 4 != 0) bw.Write((byte)0x00);
        }

        /// <summary>
        /// Writes the PointField sequence: a count, then for each field a padded CDR name string,
        /// its byte offset inside one point record, a datatype code (7 float32, 5 int32, 8
        /// float64), three zero bytes that put count on a 4-byte boundary, and count.
        /// </summary>
        private void WritePointFields(BinaryWriter bw)
        {
            // 字段列表：x, y, z, intensity, ring, timestamp
            // 使用元组存储 (name, offset, datatype, count)
            var fields = new (string name, uint offset, byte datatype, uint count)[]
            {
                ("x",        0,     7, 1),  // FLOAT32
                ("y",        4,     7, 1),  // FLOAT32
                ("z",        8,     7, 1),  // FLOAT32
                ("intensity",12,    7, 1),  // FLOAT32
                ("ring",     16,    5, 1),  // INT32
                ("timestamp",20,    8, 1),  // FLOAT64
            };
            bw.Write((uint)fields.Length);

            foreach (var (name, offset, datatype, count) in fields)
            {
                byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                bw.Write((uint)(nameBytes.Length + 1));
                bw.Write(nameBytes);
                bw.Write((byte)0x00);
                while (bw.BaseStream.Position % 4 != 0) bw.Write((byte)0x00);
                bw.Write(offset);
                bw.Write(datatype);
                bw.Write((byte)0x00); // is_endian
                bw.Write((byte)0x00); // padding
                bw.Write((byte)0x00); // padding
                bw.Write(count);
            }
        }
        #endregion

        //lidar data output task
        public void Output()
        {
            // Start time for outputTime, which reports how long this call took in ms.
            DateTime dtStart = DateTime.Now;

            // Created once, on the first call, and reused for every later post.
            if (so == null) so = new DObject(Name, 1 << 24);

            outputN++;

            // The first two calls only count and return, so nothing is published, checked or
            // recorded until the third.
            if (outputN < 3) return;

            if (Name != null)
            {
                allLidar3Ds[Name] = this;

                // Wakes any thread waiting on this object with Monitor.Wait, so code blocked on it
                // resumes once output has started; this repeats on every call from the third on.
                lock (this)
                {
                    Monitor.PulseAll(this);
                }
            }
            //verify and reject bad data; we rely on detecting typicalLen
            if (cachedLidar.Length > 20)
            {
                // typicalLen is set once, from the tenth call's length, and only if that frame has
                // more than 20 points; otherwise it stays 0.
                if (outputN == 10) typicalLen = cachedLidar.Length;

                // From the eleventh call, a length outside ±10% only raises a toast and the frame
                // is still published; with typicalLen 1000, lengths from 900 to 1100 pass
                // silently.
                if (outputN > 10 && (
                    (cachedLidar.Length < typicalLen * 0.9) ||
                    (cachedLidar.Length > typicalLen * 1.1)))
                {
                    ToastText($"Lidar {Name} produces {cachedLidar.Length} points, but typical len={typicalLen}", "l3d" + Name);

                }

                // Any step other than +1 counts as a skip; the short cast also accepts a 16-bit
                // counter wrap, such as lastScanC 32767 followed by scanC -32768.
                if (lastScanC != -1 && lastScanC + 1 != scanC && (short)(lastScanC + 1) != scanC)
                {
                    ToastText($"Lidar {Name} has skipped scan {lastScanC}->{scanC}", Name + "-ScanSkipped");

                }
                lastScanC = scanC;

                // Warns about gaps over 300 ms between accepted frames, except for the simulated
                // type; updating dt right after also resets checker.
                if (dt != DateTime.MinValue && (DateTime.Now - dt).TotalMilliseconds > 300 && !(this is LidarTypes3D.SimulateLidar3D))
                {
                    ToastText($"Lidar {Name} doesn't produce data for {(DateTime.Now - dt).TotalMilliseconds:0.0}ms", Name + "-longP");
                }
                dt = DateTime.Now;

                ptlen = cachedLidar.Length;

                // Serialized once and shared by the web endpoint, the post and the .lidarzip
                // capture.
                lastPost = LidarOutput3D.serialize(new LidarOutput3D { points = cachedLidar, tick = scanC });

                so.Post(lastPost, signalChange: false);
                if (displaying) draw();

                // tick is the frame's time in Unix milliseconds, shown in local time; PCD and TXT
                // names become tick&HH-mm-ss.fff, one file per frame.
                tick = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                DateTime tm = System.DateTimeOffset.FromUnixTimeMilliseconds(tick).LocalDateTime;
                var timestr = tm.ToString("HH-mm-ss.fff");
                // Each recorder is gated by its own flag and directory; frames with 20 or fewer
                // points reach none of them.
                if (capturing && fname != null)
                {
                    CaptureToFile(lastPost);
                }
                if (savePcd && (!string.IsNullOrWhiteSpace(pcdfname)))
                {
                    CaptureToPcdFile(cachedLidar, tick.ToString() + "&" + timestr);
                }

                if (saveTxt && (!string.IsNullOrWhiteSpace(txtfname)))
                {
                    CaptureToTxtFile(cachedLidar, tick.ToString() + "&" + timestr);
                }

                // Rosbag录制：每帧都写入，更适合后处理
                lock (_rosbagLock)
                if (isRosbagRecording)
                {
                    AppendPointCloudToRosbag(cachedLidar);

                    // 写入IMU数据（如果存在）
                    if (cachedImu != null && cachedImu.Length > 0)
                    {
                        AppendImuToRosbag(cachedImu);
                    }
                }
            }
            else
            {
                // Frames with 20 or fewer points are not published and do not update dt, ptlen or
                // lastScanC, so checker keeps counting toward a timeout.
                ToastText(String.Format("[Lidar3D] {0} have only {1} points?", Name, cachedLidar.Length), "l3d" + Name);
            }

            outputTime = (DateTime.Now - dtStart).TotalMilliseconds;
        }

        private DObject so;


        [IOObjectMonitor]
        public double maxReflex = 0;

        [IOObjectMonitor]
        public double maxIntensity = 0;

        [IOObjectMonitor]
        public double outputTime = 0;

        public void draw()
        {
            if (cachedLidar == shownLidar) return;

            // The painter is looked up by Name and cleared before redrawing so only the latest
            // frame shows; CloseUI clears the same painter.
            Painter painter = Painter.GetPainter(Name ?? "");

            painter.Clear();
            shownLidar = cachedLidar;

            for (int i = 0; i < shownLidar.Length; i++)
            {
                LidarPoint3D p = shownLidar[i];


                double altitude = (p.altitude / 180f) * Math.PI;
                double azimuth = (p.azimuth / 180f) * Math.PI;
                double cos_alt = Math.Cos(altitude);
                float pointDistance = p.d;//Units of mm
                float X = (float)(pointDistance * cos_alt * Math.Cos(azimuth));
                float Y = (float)(pointDistance * cos_alt * Math.Sin(azimuth));
                float Z = (float)(pointDistance * Math.Sin(altitude));

                // NaN points are dropped after the coordinate math, so no NaN position reaches
                // DrawDot.
                if (float.IsNaN(pointDistance)) continue;

                float prog = p.progression;
                if (prog > 1) prog = 1; if (prog < 0) prog = 0;

                // Red follows intensity times 256, capped at 255; green and blue follow
                // progression clamped to 0..1, so 0.5 gives green 188 and blue 195, and 0 gives
                // 128 and 255.
                Color c = Color.FromArgb(
                    Math.Min((int)(p.intensity * 256), 255),
                    (int)(prog * 120 + 128),
                    (int)(255 - prog * 120)
                    );

                // Dividing by 1000 draws the millimetre coordinates in metres.
                painter.DrawDot(c, new Vector3(X, Y, Z) / 1000, 1);


            }
        }

        private bool displaying = false;

        private CycleGUI.Panel control;

        public override void OpenUI(Terminal terminal)
        {
            displaying = true;
            
            // Any panel from an earlier call is closed first, so one instance never has two panels
            // open.
            if (control != null)
            {
                control.Exit();
                control = null;
            }
            control = GUI.PromptPanel(
                (PanelBuilder pb) => {
                    pb.Panel.ShowTitle("Lidar3D `" + Name + "` control")
                            .SetDefaultDocking(Panel.Docking.Left);

                    // Toggles bind by ref, so capturing, savePcd and saveTxt are set directly on
                    // the fields Output reads.
                    pb.Toggle("Capture to lidarzip", ref capturing);
                    pb.Toggle("save PCD", ref savePcd);
                    pb.Toggle("save TXT", ref saveTxt);

                    // Rosbag录制开关（单开关控制开/停）
                    bool recording = isRosbagRecording;
                    // The bag toggle edits a local copy and then calls start or stop, because
                    // recording needs the connection and thread set up, not just the flag; if
                    // start fails, isRosbagRecording stays false.
                    if (pb.Toggle("Record ROS2 Bag", ref recording))
                    {
                        if (recording && !isRosbagRecording)
                        {
                            StartRosbagRecording();
                        }
                        else if (!recording && isRosbagRecording)
                        {
                            StopRosbagRecording();
                        }
                    }

                    // The labels warn only when a recorder is on without a directory and otherwise
                    // show the chosen directory; Output's own lidarzip check is only fname !=
                    // null.
                    if (capturing && string.IsNullOrWhiteSpace(fname))
                    {
                        pb.Label("Capture dir not set. Click `Select Dir` to choose.");
                    }
                    else if (!string.IsNullOrWhiteSpace(fname))
                    {
                        pb.Label("Dir: " + fname);
                    }

                    if (savePcd && string.IsNullOrWhiteSpace(pcdfname))
                    {
                        pb.Label("PCD dir not set. Click `Select PCD Dir` to choose.");
                    }
                    else if (!string.IsNullOrWhiteSpace(pcdfname))
                    {
                        pb.Label("PCD dir: " + pcdfname);
                    }

                    if (saveTxt && string.IsNullOrWhiteSpace(txtfname))
                    {
                        pb.Label("TXT dir not set. Click `Select TXT Dir` to choose.");
                    }
                    else if (!string.IsNullOrWhiteSpace(txtfname))
                    {
                        pb.Label("TXT dir: " + txtfname);
                    }

                    if (recording && string.IsNullOrWhiteSpace(rosbagfname))
                    {
                        pb.Label("ros2bag dir not set. Click `Select ros2bag Dir` to choose.");
                    }
                    else if (!string.IsNullOrWhiteSpace(rosbagfname))
                    {
                        pb.Label("ros2bag dir: " + rosbagfname);
                    }

                    if (pb.Button("Select Dir"))
                    {
                        // Only a successful selection replaces fname; otherwise the previous
                        // directory stays.
                        if (pb.SelectFolder("Select Dir", out string fn))
                        {
                            Console.WriteLine("Lidar3D " + Name + " capture to " + fn);
                            fname = fn;
                        }

                    }
                    if (pb.Button("Select PCD Dir"))
                    {
                        if (pb.SelectFolder("Select PCD Dir", out string fn))
                        {
                            Console.WriteLine("Lidar3D " + Name + " capture(pcd) to " + fn);
                            pcdfname = fn;
                        }

                    }

                    if (pb.Button("Select TXT Dir"))
                    {
                        if (pb.SelectFolder("Select TXT Dir", out string fn))
                        {
                            Console.WriteLine("Lidar3D " + Name + " capture(txt) to " + fn);
                            txtfname = fn;
                        }

                    }

                    if (pb.Button("Select ros2bag Dir"))
                    {
                        if (pb.SelectFolder("Select ros2bag Dir", out string fn))
                        {
                            Console.WriteLine("Lidar3D " + Name + " capture(ros2bag) to " + fn);
                            // A new bag directory applies from the next start; a recording already
                            // running keeps its folder.
                            rosbagfname = fn;
                        }
                    }
                },
                terminal);
        }

        /// <summary>
        /// Clears the painter that draw fills and marks the panel as hidden; the panel object stays
        /// in control until the next OpenUI replaces it.
        /// </summary>
        public override void CloseUI()
        {
            //remove the Painter
            Painter.GetPainter(Name ?? "").Clear();
            displaying = false;
        }
    }
}
