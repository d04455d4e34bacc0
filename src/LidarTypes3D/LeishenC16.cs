/*
 * Receives a 16-laser 3D scanner's UDP stream and publishes complete rotations. Start runs a
 * thread that sets is3D and calls Loop, retrying one second after any exception. Loop binds the
 * data and device-info ports and blocks in ReadDifop until a usable motor speed fixes
 * ScanInterval. It then decodes each 1212-byte packet into 12 blocks of two 16-laser sequences.
 * pscheckangle routes each sequence to lastFrame or newFrame, or drops it, and pscloud appends its
 * points. When packet time passes the start of lastFrame by 1.3 intervals, the frame is published
 * if its size is plausible, the lists shift, and on every tenth scan count a thread re-reads the
 * speed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using FundamentalLib;
using Medulla.Types;

namespace LidarController.LidarTypes3D
{
    public class LeishenC16 : Lidar3DIOObject
    {
        string _targetIp;

        private const int MsopPort = 2368;
        private const int DifopPort = 2369;
        /// <summary>
        /// Motor speed in rpm, read big-endian from device-info bytes 8–9.
        /// </summary>
        [IOObjectMonitor]
        private int _motSpd;
        private int _returnMode;
        [IOObjectMonitor]
        public double ScanInterval;
        /// <summary>
        /// Time between the starts of the two most recently completed frames, divided by 1000 to
        /// return to ScanInterval's units.
        /// </summary>
        [IOObjectMonitor]
        public double RealInterval;
        private long _startHour;

        /// <summary>
        /// Signed difference wrapped into about ±180 degrees: ThDiff(350, 10) gives 340 − 1 × 360 =
        /// −20.
        /// </summary>
        public static float ThDiff(float th1, float th2)
        {
            return (float)(th1 - th2 - Math.Round((th1 - th2) / 360) * 360);
        }
        private void Loop()
        {
            Console.WriteLine("LeishenC16 MSOP Starting...");
            using (UdpClient msopClient = new UdpClient())
            {
                msopClient.Client.Bind(new IPEndPoint(IPAddress.Any, MsopPort));
                // These endpoints are only placeholders; Receive overwrites them with each
                // sender's address.
                IPEndPoint sendEndPoint = new IPEndPoint(IPAddress.Any, DifopPort);
                Console.WriteLine(string.Format("LeishenC16 starts streaming on port {0}", MsopPort));
                Console.WriteLine("LeishenC16 DIFOP Starting...");
                using (UdpClient difopClient = new UdpClient())
                {
                    difopClient.Client.Bind(new IPEndPoint(IPAddress.Any, DifopPort));
                    IPEndPoint difopSendEndPoint = new IPEndPoint(IPAddress.Any, MsopPort);
                    // Largest point count seen during the first frames; later frames are checked
                    // against it.
                    int maxPoints = 0;
                    // The speed recheck running now, if any; one runs at a time.
                    Thread recheck = null;
                    // Called before the loop so ScanInterval is known when pscheckangle first
                    // runs; it blocks until a valid speed arrives.
                    ReadDifop();


                    long ticLast = 0, lastTicLast = 0;
                    List<LidarPoint3D> lastFrame = new List<LidarPoint3D>();
                    long ticNew = 0;
                    List<LidarPoint3D> newFrame = new List<LidarPoint3D>();
                    long pTime = 0;
                    List<LidarPoint3D> target = null;

                    while (true)
                    {
                        byte[] pck = msopClient.Receive(ref sendEndPoint);
                        if (sendEndPoint.Address.ToString() != _targetIp || pck.Length != 1212)
                        {
                            Console.WriteLine("Invalid UDP package received!");
                            continue;
                        }
                        //	* 		flag		: 0xffee
                        //	* 		timestamp	: range: 0 ~ 999999 (x   1us)
                        //	* 		azimuth		: 0 ~ 36000 (x 0.01  deg)
                        //	*
                        //	* 		needparse(3byte)
                        //	* 		range0		: Low  8 Bits of distance
                        //	* 		range1		: High 8 Bits of distance
                        //	* 		reflectivity:

                        if (pck[1210] == 57)
                        {
                            // Byte 1210 equal to 57 marks a non-single-return stream. The throw
                            // leaves Loop, disposing both clients, and Start's thread retries
                            // after one second.
                            Console.WriteLine("* Return mode not single return!");
                            throw new Exception("Only single return supported");
                        }

                        // Bytes 1200–1205 hold year after 2000, month, day, hour, minute and
                        // second, and Ticks / 10 000 000 turns them into whole seconds. An
                        // impossible date throws and restarts Loop.
                        long curDateTicks = new DateTime(pck[1200] + 2000, pck[1201], pck[1202], pck[1203], pck[1204], pck[1205]).Ticks / 10000000;
                        // Little-endian. pTime is whole seconds times 1 000 000 plus tms / 1000,
                        // which is why ScanInterval is multiplied by 1000 wherever it meets pTime.
                        int tms = BitConverter.ToInt32(pck, 1206);
                        pTime = curDateTicks * 1000000 + tms / 1000;

                        // Blocks start at byte 0 here and are 100 bytes each, so the 12 blocks
                        // fill bytes 0–1199 ahead of the timestamp.
                        int idx = 0;
                        float azimuthStep = 0;
                        for (int I = 0; I < 12; I++)
                        {
                            idx += 2;

                            float azimuth;
                            {
                                // Azimuth is little-endian in hundredths of a degree: bytes 0x50,
                                // 0x46 give 0x4650 = 18000, so 180.00. The last block keeps
                                // azimuthStep from the block before.
                                azimuth = ((pck[idx + 1] * 256 + pck[idx]) * 0.01f);

                                if (idx + 100 < 1200)
                                {
                                    float azimuth_n = ((pck[idx + 100 + 1] * 256 + pck[idx + 100]) * 0.01f);
                                    azimuthStep = ThDiff(azimuth_n, azimuth);
                                }
                            }
                            idx += 2;
                            // A sequence rejected by pscheckangle ends work on this block: idx skips
                            // the block's unread sequences, and the loop moves to the next block.
                            if (!pscheckangle(ref lastFrame, ref pTime, ref ticLast, ref ticNew, ref newFrame, ref azimuth, ref target)) { idx += 96; continue; }
                            pscloud(ref idx, ref pck, ref azimuth, ref target);

                            {
                                // The second sequence is stamped half a block step later and
                                // wrapped back below 360.
                                azimuth += azimuthStep / 2;
                                if (azimuth > 360) azimuth -= 360;
                            }

                            if (!pscheckangle(ref lastFrame, ref pTime, ref ticLast, ref ticNew, ref newFrame, ref azimuth, ref target)) { idx += 48; continue; }
                            pscloud(ref idx, ref pck, ref azimuth, ref target);
                        } //12 data per package

                        // With ScanInterval 100, a frame closes once pTime is more than 130 000
                        // past ticLast.
                        if (pTime - ticLast > ScanInterval * 1.3 * 1000)
                        {
                            int frameByScan = 1;
                            // Counts rotations missed between the two frame starts: a gap of 300
                            // 000 at ScanInterval 100 rounds to 3, so scanC rises by 3 while frame
                            // rises by 1.
                            if (lastTicLast != 0 && ticLast - lastTicLast > ScanInterval * 1000 * 1.3f) frameByScan = (int)Math.Round((ticLast - lastTicLast) / (ScanInterval * 1000));
                            scanC += frameByScan;
                            frame++;
                            cachedLidar = lastFrame.ToArray();
                            maxIntensity = 0;
                            // Frames 1–9 only set the baseline maxPoints and are not published.
                            // After that, a frame goes out only with more than 80% of maxPoints, so
                            // a baseline of 28 800 needs over 23 040.
                            if (frame < 10)
                                maxPoints = Math.Max(maxPoints, cachedLidar.Length);
                            else
                            {
                                if (maxPoints * 0.8 < cachedLidar.Length)
                                    Output();
                                else
                                    DLog.Log($"bad length or corrupted packet, only {cachedLidar.Length} points");
                            }

                            RealInterval = (ticLast - lastTicLast) / 1000d;
                            // The rotation that was collecting in newFrame becomes the current
                            // one, and its start ticNew becomes ticLast.
                            lastFrame = newFrame;
                            newFrame = new List<LidarPoint3D>();
                            lastTicLast = ticLast;

                            ticLast = ticNew;
                            // Because scanC can jump by more than one, some multiples of 10 are
                            // passed over and no recheck runs for them, nor while one still waits.
                            // The recheck thread shares difopClient with this method, and ends when
                            // this method closes it.
                            if (scanC % 10 == 0 && recheck?.IsAlive != true)  //recheck
                                (recheck = new Thread(() => { try { ReadDifop(); } catch (Exception e) { Console.WriteLine("LeishenC16 DIFOP recheck ended: " + e.Message); } })).Start();
                        }
                    }

                    // Local function that captures difopClient. It loops until a packet from the
                    // target carries a speed of at least 10 rpm, then sets ScanInterval in
                    // milliseconds, so 600 rpm gives 100. Lower speeds are logged and the next
                    // packet awaited.
                    void ReadDifop()
                    {
                        while (true)
                        {
                            byte[] b = difopClient.Receive(ref difopSendEndPoint);
                            if (difopSendEndPoint.Address.ToString() != _targetIp)
                            {
                                Console.WriteLine("Wrong IP! Trying agian...");
                                continue;
                            }
                            Console.WriteLine(string.Format("Received DIFOP from {0} on port {1}", difopSendEndPoint.Address, difopSendEndPoint.Port));
                            _motSpd = b[8] * 256 + (b[9]);

                            if (_motSpd < 10)
                            {
                                Console.WriteLine(string.Format("电机转速{0}rpm，这什么鬼？", _motSpd));
                            }
                            else
                            {
                                Console.WriteLine(string.Format("电机转速{0}rpm", _motSpd));
                                ScanInterval = 60f / _motSpd * 1000;
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void Start(string ip)
        {
            Console.WriteLine("LeishenC16 on " + ip);
            _targetIp = ip;
            Thread th = new Thread(() =>
            {
                Console.WriteLine("Try LeishenC16");
                while (true)
                {
                    try
                    {
                        is3D = true;
                        Loop();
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

        public LeishenC16()
        {
        }

        /// <summary>
        /// Vertical angle per firing index, alternating negative and positive angles; pscloud
        /// negates it when mirror is set.
        /// </summary>
        private readonly float[] _altitudeTable = { -15f, 1f, -13f, 3f, -11f, 5f, -9f, 7f, -7f, 9f, -5f, 11f, -3f, 13f, -1f, 15f, };

        #region psfun

        /// <summary>
        /// Returns false to drop a sequence and sets target otherwise. tic is the estimated
        /// rotation start in pTime units, and the first call adopts it as ticLast. Within 10% of an
        /// interval of ticLast, the sequence goes to lastFrame. More than 1.3 intervals ahead,
        /// ticLast restarts at tic, both lists are emptied and the sequence is dropped. Otherwise
        /// it goes to newFrame: it is dropped if more than 30% behind, and ticNew moves to tic if
        /// it is more than 30% ahead.
        /// </summary>
        private bool pscheckangle(ref List<LidarPoint3D> lastFrame,
            ref long pTime, ref long ticLast, ref long ticNew, ref List<LidarPoint3D> newFrame,
            ref float azimuth, ref List<LidarPoint3D> target)
        {
            target = lastFrame;

            long tic = pTime - (long)(azimuth / 360 * ScanInterval * 1000);
            if (ticLast == 0)
            {
                ticLast = tic;
                return true;
            }
            else if (ticLast - ScanInterval * 1000 * 0.1 < tic && tic < ticLast + ScanInterval * 1000 * 0.1) //some limit error
                return true;
            else if (tic > ticLast + ScanInterval * 1000 * 1.3)
            {
                ticLast = tic;
                // target still refers to lastFrame here, so this empties the frame being
                // collected.
                target.Clear();
                newFrame.Clear();
                return false;
            }
            else
            {
                target = newFrame;
                if (tic < ticLast - ScanInterval * 1000 * 0.3)
                    return false;
                else if (tic > ticLast + ScanInterval * 1000 * 0.3)
                {
                    ticNew = tic;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads 16 firings of 3 bytes, advancing idx by 48: a little-endian distance times 4 and a
        /// reflectivity byte over 256. progression is the azimuth wrapped into [0, 360) as a
        /// fraction of a turn, so 450 gives 0.25. With mirror set, the azimuth keeps its sign and
        /// the altitude flips; otherwise the azimuth is negated.
        /// </summary>
        private void pscloud(ref int idx, ref byte[] pck, ref float azimuth, ref List<LidarPoint3D> target)
        {
            for (int firing = 0; firing < 16; firing++)
            {
                int d = pck[idx + 1] * 256 + pck[idx];
                byte intensity = pck[idx + 2];
                idx += 3;
                LidarPoint3D pp = new LidarPoint3D
                {
                    azimuth = mirror ? (azimuth) : -azimuth,
                    altitude = mirror ? -_altitudeTable[firing] : _altitudeTable[firing],
                    d = d * 4f,
                    intensity = intensity * 1.0f / 256,
                    progression = (float)((azimuth - Math.Floor(azimuth / 360) * 360) / 360)
                };

                target.Add(pp);
            }
        }
        #endregion
    }
}
