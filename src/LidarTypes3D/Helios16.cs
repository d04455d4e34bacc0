/*
 * Receives a 16-laser 3D scanner's stream over UDP and groups its points into rotations. Start
 * runs a thread that sets is3D and waits for one device-info packet on the DIFOP port to learn
 * motor speed, per-laser vertical angles and horizontal offsets, then runs Loop on the MSOP port.
 * Any exception restarts both after one second. Loop splits each packet into 12 blocks of two
 * 16-laser sequences; pscheckangle picks lastFrame or newFrame for each sequence and pscloud
 * appends the points. When packet time runs 1.5 scan intervals past the start of lastFrame, that
 * frame is published and newFrame takes its place.
 */
using FundamentalLib.Utilities;
using Medulla.Types;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LidarController.LidarTypes3D
{
    class Helios16 : Lidar3DIOObject
    {
        string _targetIp;
        public int _msopPort = 6699;
        public int _difopPort = 7788;
        int _motSpd;
        /// <summary>
        /// Filled by GetDeviceInfo and indexed by pscloud, so Loop depends on GetDeviceInfo having
        /// run first, as Start arranges.
        /// </summary>
        public float[] horizontalOffset;
        [IOObjectMonitor]
        public double ScanInterval;
        [IOObjectMonitor]
        public float delta = 0;
        [Category("Helios offset"), Description("offset for 2 azi")]
        public float offset { get; set; } = 10.0f;
        [IOObjectMonitor]
        public float precision = 0;

        int _returnMode;
        /// <summary>
        /// Default vertical angle per laser index; GetDeviceInfo replaces it with the device's
        /// values.
        /// </summary>
        public float[] angs = { 13, 15, 9, 11, 5, 7, 1, 3, -3, -1, -7, -5, -11, -9, -15, -13 };

        public Helios16()
        {
        }
        /// <summary>
        /// Signed difference th1 − th2 wrapped into about ±180 degrees: ThDiff(1, 359) gives −358 −
        /// (−1 × 360) = 2.
        /// </summary>
        public static float ThDiff(float th1, float th2) { return (float)(th1 - th2 - Math.Round((th1 - th2) / 360) * 360); }
        public void Loop()
        {
            Console.WriteLine("RoboSense Helios 16 MSOP Starting...");
            using UdpClient msopClient = new UdpClient();
            msopClient.Client.Bind(new IPEndPoint(IPAddress.Any, _msopPort));
            IPEndPoint sendEndPoint = new IPEndPoint(IPAddress.Any, 0);
            Console.WriteLine(string.Format("RoboSense Helios 16 starts streaming on port {0}", _msopPort));

            // ticLast is the estimated start time of the rotation in lastFrame and ticNew that of
            // newFrame; target is set by pscheckangle before each pscloud call.
            long ticLast = 0;
            List<LidarPoint3D> lastFrame = new List<LidarPoint3D>();
            long ticNew = 0;
            List<LidarPoint3D> newFrame = new List<LidarPoint3D>();
            List<LidarPoint3D> target = null;

            while (true)
            {
                byte[] pck = msopClient.Receive(ref sendEndPoint);
                // Packets from any other host or of any other length are logged and skipped.
                if (sendEndPoint.Address.ToString() != _targetIp || pck.Length != 1248)
                {
                    Console.WriteLine("Invalid UDP package received!");
                    continue;
                }

                // The first part is scaled up by 1000 and the second, from bytes 26–29, divided by
                // 1000, so pTime can be compared directly with ScanInterval.
                long pTime = (pck[21] * 256L * 256 * 256 * 256 + pck[22] * 256 * 256 * 256 + pck[23] * 256 * 256 + pck[24] * 256 + pck[25]) * 1000
                    + (pck[26] * 256 * 256 * 256 + pck[27] * 256 * 256 + pck[28] * 256 + pck[29]) / 1000;
                // Blocks start at byte 42 and are 100 bytes long: 2 flag bytes, 2 azimuth bytes
                // and two sequences of 16 × 3 bytes, so the 12 blocks end at byte 1242.
                int idx = 42;
                this.precision = pck[17] == 1 ? 2.5f : 0.5f;
                for (int I = 0; I < 12; I++)
                {
                    //* 		flag		: 0xffee
                    //* 		azimuth		: 0 ~ 36000

                    //parse data packet
                    idx += 2;
                    float azimuth;
                    {
                        // Azimuth is big-endian in hundredths of a degree: bytes 0x46, 0x50 give
                        // 18000, so 180.00. The next block's azimuth sits 100 bytes on, which
                        // exists only for the first 11 blocks.
                        azimuth = (pck[idx] * 256 + pck[idx + 1]) * 0.01f;
                        if (idx + 100 < 1242)
                        {
                            float azimuth_n = (pck[idx + 100] * 256 + pck[idx + 100 + 1]) * 0.01f;
                            this.delta = ThDiff(azimuth_n, azimuth);
                        }

                    }
                    idx += 2;

                    //* 		ranges	: 3 * 16 = 48 bytes
                    //*
                    //*	    * 		intensity	: reflectivity

                    pscheckangle(ref lastFrame, ref pTime, ref ticLast, ref ticNew, ref newFrame, ref azimuth, ref target);

                    pscloud(ref idx, ref pck, ref azimuth, ref target);
                    {
                        // The second sequence is stamped half a block step later and wrapped back
                        // below 360.
                        azimuth += this.delta / 2;
                        if (azimuth > 360) azimuth -= 360;
                    }

                    pscheckangle(ref lastFrame, ref pTime, ref ticLast, ref ticNew, ref newFrame, ref azimuth, ref target);

                    pscloud(ref idx, ref pck, ref azimuth, ref target);

                }
                // lastFrame is complete once packet time is more than 1.5 intervals past its
                // start. With ScanInterval 100 and ticLast 5000, the first packet after 5150
                // publishes it and promotes newFrame and ticNew.
                if (pTime - ticLast > ScanInterval * 1.5)
                {
                    frame = ++scanC;
                    cachedLidar = lastFrame.ToArray();
                    Output();
                    lastFrame = newFrame;
                    newFrame = new List<LidarPoint3D>();
                    ticLast = ticNew;
                }
            }

        }
        /// <summary>
        /// Blocks until a device-info packet arrives from the target address, reads it once and
        /// returns; packets from other hosts are skipped.
        /// </summary>
        void GetDeviceInfo()
        {
            Console.WriteLine("Helios 16 DIFOP Starting...");
            using UdpClient difopClient = new UdpClient();
            difopClient.Client.Bind(new IPEndPoint(IPAddress.Any, _difopPort));
            IPEndPoint sendEndPoint = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] b = difopClient.Receive(ref sendEndPoint);
                if (sendEndPoint.Address.ToString() != _targetIp)
                {
                    Console.WriteLine("Wrong IP! Trying agian...");
                    continue;
                }
                Console.WriteLine(string.Format("Received DIFOP from {0} on port {1}", sendEndPoint.Address.ToString(), sendEndPoint.Port));
                byte[] bA = b.ToArray();
                // b is reversed so that BitConverter's little-endian reads on a little-endian host
                // yield big-endian fields counted from the packet's end, while bA keeps the
                // original order for the angle tables.
                Array.Reverse(b);
                _motSpd = BitConverter.ToUInt16(b, 1238);
                ScanInterval = 60f / _motSpd * 1000;
                // This offset is also taken in the reversed buffer, so it is counted from the end
                // of the packet.
                _returnMode = b[947]; //  4 is single return
                Console.WriteLine(string.Format("_returnMode: {0}", _returnMode));
                if (_returnMode != 4)
                {
                    Console.WriteLine("* Return mode not single return!");
                }

                angs = new float[16];
                int idx = 468;
                // Each entry is three bytes: a sign byte (0 positive, anything else negative)
                // followed by a big-endian value in hundredths of a degree, so 0x00, 0x05, 0xDC
                // gives 15.00.
                for (int I = 0; I < 16; I++)
                    angs[I] = (bA[idx + I * 3] == 0 ? 1 : -1) * ((bA[idx + I * 3 + 1] * 256 + (bA[idx + I * 3 + 2])) * 0.01f);
                {
                    horizontalOffset = new float[16];
                    // Horizontal offsets use the same three-byte format, starting at byte 564.
                    idx = 564;
                    for (int I = 0; I < 16; I++)
                        horizontalOffset[I] = (bA[idx + I * 3] == 0 ? 1 : -1) * ((bA[idx + I * 3 + 1] * 256 + (bA[idx + I * 3 + 2])) * 0.01f);
                }
                Console.WriteLine("Helios 16 lidar on " + _targetIp + ", info:\r\n > angs=" + string.Join(",", angs)
                                  + "\r\n > horizontalOffset=" + string.Join(",", horizontalOffset)
                                  );
                break;
            }
        }
        /// <summary>
        /// Returns at once; the worker thread never ends, repeating GetDeviceInfo and Loop after
        /// each failure.
        /// </summary>
        public void Start(string ip)
        {
            Console.WriteLine("Helios 16 Lidar on " + ip);
            this._targetIp = ip;
            Thread th = new Thread(() =>
            {
                Console.WriteLine("Try Helios 16 3D Lidar connection");
                while (true)
                {
                    try
                    {
                        is3D = true;
                        GetDeviceInfo();
                        Loop();
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("connection failed, msg=" + err.FormatEx());
                        Thread.Sleep(1000);
                    }
                }
            });
            th.Start();
        }
        private static ConcurrentDictionary<int, ConcurrentBag<string>> listening = new ConcurrentDictionary<int, ConcurrentBag<string>>();

        #region psfun
        /// <summary>
        /// Estimates when the rotation holding this azimuth began: with ScanInterval 100, pTime
        /// 10050 and azimuth 180, tic is 10000. Within 20 of ticLast the points go to lastFrame;
        /// otherwise they go to newFrame and ticNew moves to tic.
        /// </summary>
        private void pscheckangle(ref List<LidarPoint3D> lastFrame, ref long pTime, ref long ticLast, ref long ticNew, ref List<LidarPoint3D> newFrame, ref float azimuth, ref List<LidarPoint3D> target)
        {
            long tic = pTime - (long)(azimuth / 360 * ScanInterval);
            if (ticLast - 20 < tic && tic < ticLast + 20) //some limit error
            { //belong to old frame.
                target = lastFrame;
            }
            else
            { //switch to new frame
                target = newFrame;
                ticNew = tic;
            }
        }

        /// <summary>
        /// Reads 16 lasers of 3 bytes each, advancing idx by 48. Each laser gives a big-endian
        /// distance scaled by precision and a reflectivity byte divided by 256. Azimuth is negated
        /// and shifted by that laser's horizontal offset.
        /// </summary>
        private void pscloud(ref int idx, ref byte[] pck, ref float azimuth, ref List<LidarPoint3D> target)
        {

            for (int laser = 0; laser < 16; laser++)
            {
                int d = (pck[idx] * 256 + pck[idx + 1]);
                float intensity = pck[idx + 2] / 256.0f;
                idx += 3;

                target.Add(new LidarPoint3D { azimuth = -azimuth - horizontalOffset[laser], altitude = angs[laser], d = d * precision, intensity = intensity });
            }
        }
        #endregion
    }
}
