/*
 * Keeps a TCP connection to a 2D scanner and turns its fixed-size packets into rotations of
 * points. The constructor starts a background thread that calls Start forever, logging any
 * exception and waiting one second before reconnecting. Start decodes 300 readings per packet into
 * a running list. When the sector index reaches 12, it publishes the list as one frame and begins
 * a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LidarController.LidarTypes
{
    class WLR719Lidar : Lidar2DIOObject
    {
        string IP;
        int port = 2110;
        public WLR719Lidar(string IP)
        {
            Console.WriteLine("WLR716Lidar on " + IP);
            this.IP = IP;
            Thread th = new Thread(() =>
            {
                Console.WriteLine("Try WLR716Lidar");
                while (true)
                {
                    try
                    {
                        Start();
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("msg:" + err.Message + ", stack:" + err.StackTrace);
                        Thread.Sleep(1000);
                    }
                }
            });
            th.Start();
        }
        public void Start()
        {
            Console.WriteLine("WLR719 Lidar Starting...");

            //tcp connection
            using System.Net.Sockets.Socket cSocket = new System.Net.Sockets.Socket(
                System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Stream,
                System.Net.Sockets.ProtocolType.Tcp);
            cSocket.Connect(IP, port);

            List<LidarPoint2D> pL = new List<LidarPoint2D>();
            Console.WriteLine(string.Format("Start streaming on port {0}", port));
            byte[] rBuff = new byte[10 * 1024];
            while (true)
            {
                // Reads until one whole 1225-byte packet is in; a closed connection throws, and the
                // thread connects again.
                for (int got = 0, n; got < 1225; got += n)
                    if ((n = cSocket.Receive(rBuff, got, 1225 - got, System.Net.Sockets.SocketFlags.None)) == 0)
                        throw new Exception("WLR719 closed the connection");
                // Byte 18 is the sector index, and each sector spans 30 degrees in 0.1-degree
                // steps, so sector 2, reading 5 gives th = 0.5 + 60 = 60.5.
                int idx = rBuff[18];
                for (int I = 0; I < 300; I++)
                {
                    byte b0 = rBuff[21 + I * 4];
                    byte b1 = rBuff[21 + I * 4 + 1];
                    byte b2 = rBuff[21 + I * 4 + 2];
                    byte b3 = rBuff[21 + I * 4 + 3];
                    // Distance takes all bits of b0–b2 and only the top bit of b3: bytes 0, 0, 1,
                    // 128 give 0 + 0 + 2 + 1 = 3.
                    pL.Add(new LidarPoint2D
                    {
                        th = I * 0.1f + idx * 30,
                        d = (b0 << 17) + (b1 << 9) + (b2 << 1) + (b3 >> 7)
                    });
                }


                // Sector 12 closes a rotation. scanC is read big-endian from bytes 6–9, the
                // collected points are copied into cachedLidar, and a fresh list starts the next
                // rotation before output is called.
                if (idx == 12)
                {
                    scanC = (rBuff[6] << 24) + (rBuff[7] << 16) + (rBuff[8] << 8) + rBuff[9];
                    cachedLidar = pL.ToArray();
                    pL = new List<LidarPoint2D>();
                    frame++;
                    output();
                }
            }
        }
    }

}
