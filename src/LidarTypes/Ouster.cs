/*
 * Reads 3D scans from a sensor. The constructor's thread asks the TCP command port for the UDP
 * port, scan width and per-beam angles, then calls Start. Start receives UDP packets and turns
 * each beam of each column into a polar LidarPoint3D. Columns are grouped by the frame id in their
 * header, with two frames open at once so late columns of the previous frame are still kept. A
 * frame is published through the base class's cachedLidar and Output() only when a third frame id
 * appears. Any failure is logged, and after one second the configuration is fetched again and
 * streaming restarts.
 */
using Medulla.Types;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.Linq;

namespace LidarController.LidarTypes
{
    internal class Ouster:Lidar3DIOObject
    {

        [IOObjectMonitor()]
        public int scan_width;

        [IOObjectMonitor()]
        public int port = 7502;
        /** number of valid points per frame */
        [IOObjectMonitor()]
        public int pnts = 0;

        [IOObjectMonitor()]
        public float lidar_origin_to_beam_origin_mm = 0;


        /// <summary>
        /// One entry per beam; the length of the altitude array sets how many beams each column
        /// holds.
        /// </summary>
        private float[] beam_azimuth_angles;

        private float[] beam_altitude_angles;

        public Ouster(string IP)
        {
            Console.WriteLine($"Ouster Lidar on {IP}");
            new Thread(() =>
            {
                Console.WriteLine("Try get configurations");
                while (true)
                {
                    try
                    {
                        using TcpClient tcpClient = new TcpClient(IP, 7501);
                        var ns = tcpClient.GetStream();
                        var cfg = JsonConvert.DeserializeAnonymousType(sendOusterApiCmd("get_config_param active", ns), new { udp_port_lidar = 0, lidar_mode = "1024x10" });
                        port = cfg.udp_port_lidar;
                        // The mode has the form width x rate, and only the width is kept: 1024x10
                        // gives 1024 columns per revolution.
                        scan_width = int.Parse(cfg.lidar_mode.Split('x').First());

                        var metaData = JsonConvert.DeserializeAnonymousType(sendOusterApiCmd("get_beam_intrinsics", ns), new { lidar_origin_to_beam_origin_mm = 1f, beam_altitude_angles = new float[0], beam_azimuth_angles = new float[0] });
                        lidar_origin_to_beam_origin_mm = metaData.lidar_origin_to_beam_origin_mm;
                        beam_altitude_angles = metaData.beam_altitude_angles;
                        beam_azimuth_angles = metaData.beam_azimuth_angles;
                        is3D = true;
                        Start();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"msg:{e.Message}, stack:{e.StackTrace}");
                        Thread.Sleep(1000);
                    }
                }

            }).Start();
        }

        public void Start()
        {
            Console.WriteLine($"Ouster udp reading starting...");
            using UdpClient udpClient = new UdpClient();
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            var anyIp = new IPEndPoint(IPAddress.Any, 0);
            Console.WriteLine($"Ouster starts streaming on port {port}");

            long lastFrameId = 0;
            var lastFrame = new List<LidarPoint3D>();
            long newFrameId = 0;
            var newFrame = new List<LidarPoint3D>();

            float progression = 0;
            while (true)
            {
                var pck = udpClient.Receive(ref anyIp);
                for (var i = 0; i < 16; i++)
                {
                    // Each packet holds 16 columns, each made of a 16-byte header, 12 bytes per
                    // beam and a 4-byte trailer. With 64 beams a column is 788 bytes, so column 2
                    // starts at 1576.
                    var st = i * (16 + 12 * beam_altitude_angles.Length + 4);
                    short thisId = BitConverter.ToInt16(pck, 10 + st);
                    var headingRaw = BitConverter.ToInt16(pck, 8 + st);

                    // The encoder count divided by the width gives the fraction of the revolution,
                    // while the azimuth runs the other way. Example: 256 of 1024 gives progression
                    // 0.25 and enc 270 degrees.
                    float yaw = ((float)headingRaw) / scan_width;
                    progression = yaw;
                    float enc = (1 - ((float)headingRaw) / scan_width) * 360;

                    // Check switching between old/new frame
                    List<LidarPoint3D> target;
                    // Columns of the older open frame go to lastFrame, and those of the newer one
                    // go to newFrame.
                    if (lastFrameId == thisId)
                        target = lastFrame;
                    else
                    {
                        if (newFrameId == thisId)
                            target = newFrame;
                        else
                        {
                            //Output
                            frame = scanC += 1;
                            cachedLidar = lastFrame.ToArray();

                            pnts = lastFrame.Count;

                            Output();
                            lastFrame = newFrame;
                            lastFrameId = newFrameId;
                            newFrame = new List<LidarPoint3D>();
                            newFrameId = thisId;
                            target = newFrame;
                        }
                    }

                    for (var j = 0; j < beam_altitude_angles.Length; j++)
                    {
                        // Each beam's own azimuth offset is subtracted from the column's angle.
                        var th = enc - beam_azimuth_angles[j];
                        var al = beam_altitude_angles[j];
                        // Within a column, beam j's range is a 32-bit value at offset 16 + 12 j,
                        // and its intensity is the byte four after it.
                        var d = BitConverter.ToInt32(pck, 16 + j * 12 + st);
                        var intensity = pck[16 + j * 12 + 4 + st];
                        target.Add(new LidarPoint3D() { azimuth = th, altitude = al, d = d, intensity = intensity, progression = progression });
                    }
                }

            }
        }

        static string sendOusterApiCmd(string what, NetworkStream ns)
        {
            byte[] sendBytes = Encoding.ASCII.GetBytes(what + "\n");
            ns.Write(sendBytes, 0, sendBytes.Length);
            // Reads until the reply's last byte is a newline or the stream closes. A reply that
            // fills the 9999-byte buffer also stops the loop, because Read then returns 0.
            var buf = new byte[9999];
            // A reply ends with a newline and may come in several segments.
            int bytes = 0, got;
            do bytes += got = ns.Read(buf, bytes, 9999 - bytes);
            while (got > 0 && buf[bytes - 1] != '\n');
            return Encoding.ASCII.GetString(buf, 0, bytes);
        }
    }
}
