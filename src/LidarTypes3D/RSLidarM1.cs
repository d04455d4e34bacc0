/*
 * Receives RSLidarM1 MSOP packets, groups them into frames by serial number, and decodes each
 * frame on a worker thread into one of four reused point buffers. The receive loop in Start
 * appends packets to a list. When the serial number jumps by more than 500, Start hands the list
 * over through toProcess and pulses sync, and the worker waiting on sync runs ProcessFrame. Each
 * packet is byte-reversed on arrival, so both threads read big-endian fields through BitConverter
 * at offsets mirrored from the end of the 1210-byte packet. Exceptions in the receive loop are
 * logged, and Start is retried after one second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CycleGUI;

using Medulla.Types;
using Medulla.User;
using FundamentalLib;
using Medulla;
using System.Collections.Concurrent;

namespace LidarController.LidarTypes3D
{
    class RSLidarM1 : Lidar3DIOObject
    {
        private int msopPort = 6699;
        private string targetIP;
        private const int PckLen = 1210;

        DateTime _ticStart = DateTime.Now;
        [IOObjectMonitor]
        public int tcnt = 0;
        [IOObjectMonitor]
        public double processTime = 0;

        /// <summary>
        /// Started in the constructor and used only to time ProcessFrame for processTime.
        /// </summary>
        Stopwatch sw = new Stopwatch();
        class PacketCacheItem
        {
            public DateTime time;
            public int serialNumber;
            public byte[] data;
        }

        /// <summary>
        /// 78750 equals 630 packets × 25 blocks × 5 points. The four buffers rotate, so an array
        /// published as cachedLidar is overwritten four frames later.
        /// </summary>
        LidarPoint3D[][] circularCache = new LidarPoint3D[4][] { new LidarPoint3D[78750], new LidarPoint3D[78750],
             new LidarPoint3D[78750],new LidarPoint3D[78750] };
        int useID = 0;

        /// <summary>
        /// Written by the receive thread just before the pulse and read by the worker after it
        /// wakes.
        /// </summary>
        List<PacketCacheItem> toProcess;

        object sync = new object();

        public int ToUInt16Rev(byte[] value, int startIndex)
        {
            // Big-endian read: bytes {0x01, 0x02} give 258.
            return value[startIndex] * 256 + value[startIndex + 1];
        }
        public void Start()
        {
            Console.WriteLine("RSLidarM1 MSOP Starting...");

            using UdpClient udpClient = new UdpClient();
            udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, msopPort));
            IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

            Console.WriteLine($"RSLidarM1 starts streaming on port {msopPort}");

            int sn = -1;
            List<PacketCacheItem> cache = new List<PacketCacheItem>();
            while (true)
            {
                var receiveBytes = udpClient.Receive(ref remoteIpEndPoint);
                if (remoteIpEndPoint.Address.ToString() == targetIP && receiveBytes.Length == PckLen)
                {
                    Array.Reverse(receiveBytes);
                    // In the reversed 1210-byte array, index 1204 holds original byte 5 and index
                    // 1205 holds byte 4. This reads the serial number stored big-endian at
                    // original offset 4.
                    ushort thisSn = BitConverter.ToUInt16(receiveBytes, 1204);
                    if (sn == -1) sn = thisSn;
                    // Logs any gap in the sequence, but prints nothing when the previous number is
                    // 630.
                    if (thisSn != sn + 1 && sn != 630) Console.WriteLine($"generator: {sn} - {thisSn}");

                    // A jump of more than 500 marks the start of a new sequence. The list is
                    // handed on before the packet that caused the jump, which opens the next one.
                    if (Math.Abs(thisSn - sn) > 500)
                    {
                        toProcess = cache;
                        lock (sync)
                        {
                            Monitor.PulseAll(sync);
                        }
                        cache = new List<PacketCacheItem>();
                    }
                    cache.Add(new PacketCacheItem()
                    {
                        data = receiveBytes,
                        serialNumber = thisSn
                    });

                    sn = thisSn;



                }
                else
                {
                    Console.WriteLine("Invalid UDP package received!");
                }
            }
        }
        void ProcessFrame(List<PacketCacheItem> packetList)
        {
            long start = sw.ElapsedTicks;
            // useID advances before use, so the first frame fills buffer 1.
            useID++;
            if (useID == 4) useID = 0;
            var cache = circularCache[useID];
            int tailID = 0;
            foreach (var p in packetList)
            {
                for (int i = 0; i < 25; i++)
                {
                    // Block i starts at original offset 32 + 47·i. Two bytes are skipped, then
                    // five points of 9 bytes follow.
                    int blockOff = 32 + i * 47 + 2;
                    for (int j = 0; j < 5; j++)
                    {
                        int byteOff = blockOff + j * 9;

                        // Since reversed index x holds original byte 1209 - x, index 1208 - b
                        // reads original bytes b and b+1 as big-endian. So distance is at b,
                        // vertical at b+2, horizontal at b+4 and intensity at b+6.
                        ushort dis = BitConverter.ToUInt16(p.data, 1208 - byteOff);
                        ushort vert = BitConverter.ToUInt16(p.data, 1208 - (byteOff + 2));
                        ushort horz = BitConverter.ToUInt16(p.data, 1208 - (byteOff + 4));
                        byte intensity = p.data[1208 - (byteOff + 5)];

                        // Points beyond the buffer's capacity are dropped.
                        if (tailID >= 78750) { continue; }
                        cache[tailID++] = new LidarPoint3D()
                        {
                            d = dis * 5,
                            azimuth = (32768 - horz) * 0.01f,
                            altitude = (vert - 32768) * 0.01f,
                            intensity = intensity / 255.0f,
                        };
                    }

                }
            }
            // Slots past tailID keep values from an earlier frame; tcnt holds how many were filled
            // this time.
            cachedLidar = cache;

            tcnt = tailID;

            frame = ++scanC;
            interval = (DateTime.Now - _ticStart).TotalMilliseconds;
            // Converts stopwatch ticks to milliseconds.
            processTime = (sw.ElapsedTicks - start) / ((double)Stopwatch.Frequency) * 1000.0;
            _ticStart = DateTime.Now;
            Output();
        }
        public RSLidarM1(string IP)
        {
            Console.WriteLine("RSLidarM1 on " + IP);
            sw.Start();
            targetIP = IP;
            // The worker sleeps in Monitor.Wait until the receive thread pulses sync, then decodes
            // whatever list toProcess holds.
            new Thread(() =>
            {
                while (true)
                {
                    lock (sync)
                    {
                        Monitor.Wait(sync);
                    }
                    ProcessFrame(toProcess);
                    
                 
                }

            })
            {
                Name = "Mommy thread"
            }.Start();

            new Thread(() =>
            {
                Console.WriteLine("Try RSLidarM1");
                while (true)
                    try
                    {
                        is3D = true;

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
