/*
 * Decodes RSLidar16 MSOP packets into 3D point frames and publishes each finished scan. The
 * constructor's thread first calls GetDeviceInfo, which waits for one DIFOP packet and sets
 * scanInterval from the motor speed, and then calls Start, which loops forever on the MSOP port.
 * Start splits each packet into firing sequences. For each sequence, sortFrame picks the frame
 * buffer by back-dating the packet time to azimuth zero, and parseFrame appends 16 points to that
 * buffer. The frameConfig, parseConfig and azConfig structs are passed by ref, so these steps
 * share one state. Any exception restarts the sequence from DIFOP after one second.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Medulla.Types;
using System.Threading.Tasks;
using CycleGUI;
using System.Collections.Generic;
namespace LidarController.LidarTypes3D
{
    class RSLidar16 :Lidar3DIOObject
    {
        private int msopPort = 6699;
        private int difopPort = 7788;
        /// <summary>
        /// Both loops accept a packet only when the sender's address string equals this value
        /// exactly.
        /// </summary>
        private string targetIP;

        [IOObjectUtility]
        public void stuck()
        {
            // For five seconds this task repeatedly adds the sine of the fixed start ticks, scaled
            // by 100 and cast to long, to cachedTick, without sleeping.
            Task.Factory.StartNew(()=> {
                DateTime dt = DateTime.Now;
                while(dt.AddSeconds(5) > DateTime.Now)
                {
                    cachedTick += (long)(Math.Sin(dt.Ticks)*100);
                }
            });
        }
        private int _motSpd;

        private int _returnMode;
            [IOObjectMonitor]
        private double scanInterval;
        /// <summary>
        /// Holds two buffers. lastFrame gathers points whose back-dated start lies within 20 time
        /// units of ticLast. newFrame gathers the following revolution, and its start is kept in
        /// ticNew.
        /// </summary>
        struct frameConfig
        {
            public RSLidar16 host;
            public long ticLast;
            public List<LidarPoint3D> lastFrame;
            public List<LidarPoint3D> newFrame;
            public long ticNew;
        } 
        /// <summary>
        /// Holds the current packet, its timestamp and the read cursor idx; parseFrame advances idx
        /// by 3 bytes per channel.
        /// </summary>
        struct parseConfig
        {  
            public long pTime;
            public byte[] pck;
            public int idx;
        }

        /// <summary>
        /// Holds the azimuth of one firing sequence and the list that sortFrame chose for its
        /// points.
        /// </summary>
        struct azConfig
        {
            public float azimuth;
            public List<LidarPoint3D> target;
        }
        /// <summary>
        /// th1 - th2. degree
        /// </summary>
        public static float thDiff(float th1, float th2)
        {
            // Wraps the difference into about ±180 degrees. For example, thDiff(10, 350) gives
            // -340 - Round(-0.944)*360 = -340 + 360 = 20.
            return (float)(th1 - th2 - Math.Round((th1 - th2) / 360) * 360);
        }

        public void Start()
        {
        	
        	frameConfig t;
        	t.host = this;
            Console.WriteLine("RSLidar16 MSOP Starting...");

            using UdpClient udpClient = new UdpClient();
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, msopPort));
            IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            Console.WriteLine($"RSLidar16 starts streaming on port {msopPort}");

            t.ticLast = 0;
            t.lastFrame = new List<LidarPoint3D>();
            t.ticNew = 0;
            t.newFrame = new List<LidarPoint3D>(); 



            float azimuthStep = 0;
            while (true)
            {
                parseConfig p;
                p.pck = udpClient.Receive(ref remoteIpEndPoint);
                if (remoteIpEndPoint.Address.ToString() != targetIP || (p.pck.Length != 1248))
                {
                    Console.WriteLine("Invalid UDP package received!"); continue;
                }
                // Combines bytes 22–25 as day, hour, minute and second multiples of 1000, and adds
                // bytes 26–27 as a two-byte count. Only differences of this value are used.
                p.pTime = p.pck[22] * 1000L * 60 * 60 * 24 + p.pck[23] * 1000 * 60 * 60 + p.pck[24] * 1000 * 60 + p.pck[25] * 1000 + p.pck[26] * 256 + p.pck[27];
                // Skips the 42-byte packet header. Each of the 12 blocks is 100 bytes: 2 flag
                // bytes, a 2-byte azimuth and 32 channels of 3 bytes.
                p.idx = 42;
                for (int b = 0; b < 12; b++)
                {
                    azConfig a = default;
                    p.idx += 2;
                    a.azimuth = (p.pck[p.idx] * 256 + p.pck[p.idx + 1]) * 0.01f;
                    // Peeks at the next block's azimuth to get the step between blocks. For the
                    // last block, idx is 1144 and 1244 fails the check, so azimuthStep keeps the
                    // step from the previous block.
                    if (p.idx + 100 < 1242)
                    {
                        float th = (p.pck[p.idx + 100] * 256 + p.pck[p.idx + 100 + 1]) * 0.01f;
                        azimuthStep = thDiff(th, a.azimuth);
                    }
                    p.idx += 2;
                    // The first 16 channels use the block's own azimuth.
                    sortFrame(ref t, ref p, ref a);
                    parseFrame(ref p, ref a);

                    // The second 16 channels are placed half a step later and wrapped. For
                    // example, 359.9 plus 0.2 gives 360.1, which becomes 0.1.
                    a.azimuth += azimuthStep / 2;
                    if (a.azimuth > 360) a.azimuth -= 360;
                    sortFrame(ref t, ref p, ref a);
                    parseFrame(ref p, ref a);
                }

                // Once packet time is more than 1.5 revolutions past ticLast, lastFrame is
                // published, newFrame takes its place, and a fresh list starts collecting.
                if (p.pTime - t.ticLast > scanInterval * 1.5)
                {
                    frame = ++scanC;

                    cachedLidar = t.lastFrame.ToArray();
                    Output();
                    t.lastFrame = t.newFrame;
                    t.newFrame = new List<LidarPoint3D>();
                    t.ticLast = t.ticNew;

                }


            }
        }
        /// <summary>
        /// Estimates when the scan containing this azimuth began. With scanInterval 100, azimuth
        /// 180 and pTime 5050, tic is 5000. Points within ±20 of ticLast go to lastFrame. Otherwise
        /// they go to newFrame, and ticNew moves to tic.
        /// </summary>
        private void sortFrame(ref frameConfig b, ref parseConfig p, ref azConfig a)
        {
            
            long tic = p.pTime - (long)(a.azimuth / 360 * scanInterval);
            if (b.ticLast - 20 < tic && tic < b.ticLast + 20)
                a.target = b.lastFrame;
            else
            {
                a.target = b.newFrame;
                b.ticNew = tic;
            }
        }
        private static void parseFrame(ref parseConfig b, ref azConfig a)
        { 
            // Each channel is a big-endian distance, scaled by 5, followed by one intensity byte.
            // Channels 0–7 get altitudes -15 to -1 and channels 8–15 get 15 down to 1, in steps of
            // 2 degrees. Azimuth is negated.
            for (int i = 0; i < 16; i++)
            {
                int d = (b.pck[b.idx] * 256 + b.pck[b.idx + 1]);
                byte intensity = b.pck[b.idx + 2];
                b.idx += 3;
                a.target.Add(new LidarPoint3D() { azimuth = -a.azimuth,
                     altitude = (i < 8 ? (-15 + 2 * i) : (15 - 2 * (i - 8))), 
                     d = d * 5, 
                     intensity = (intensity)
                });
                
            }
        }

        private void GetDeviceInfo()
        {
            Console.WriteLine("RSLidar16 DIFOP Starting...");

            using UdpClient udpClient = new UdpClient();
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, difopPort));
            IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // Blocks until a packet arrives from targetIP, then reads it once and leaves the loop.
            while (true)
            {
                var receiveBytes = udpClient.Receive(ref remoteIpEndPoint);
                if (remoteIpEndPoint.Address.ToString() != targetIP)
                {
                    Console.WriteLine("Wrong IP! Trying agian..."); continue;
                }

                Console.WriteLine($"Received DIFOP from {remoteIpEndPoint.Address.ToString()} on port {remoteIpEndPoint.Port}");

                // Reversing the array lets BitConverter read big-endian fields, with offsets
                // counted from the packet's end.
                Array.Reverse(receiveBytes);
                _motSpd = BitConverter.ToUInt16(receiveBytes, 1238);
                // Converts revolutions per minute to milliseconds per revolution: 600 rpm gives
                // 60/600*1000 = 100.
                scanInterval = 60.0f / _motSpd * 1000;
                _returnMode = receiveBytes[947];
                Console.WriteLine($"_returnMode: {_returnMode}");
                if (_returnMode != 1)
                {
                    Console.WriteLine("* Return mode not single return!");
                }
                break;
            }
        }
        [IOObjectMonitor]
        public long cachedTick = 0;

            public RSLidar16(String IP)
        {
            Console.WriteLine("RSLidar16 on "+IP);
            targetIP = IP;
            // Retries forever: each pass reads device info again before streaming, and a failure
            // waits one second.
            new Thread(() =>
            {
                Console.WriteLine("Try RSLidar16");
            while (true)
                try
                {
                        is3D = true;
                        GetDeviceInfo();
                    Start();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("msg:" + ex.Message + ", stack:" + ex.StackTrace);
                    Thread.Sleep(1000);
                }
            }).Start();
        }
    }
}
