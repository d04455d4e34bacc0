/*
 * Drives a WLR720 16-line lidar over UDP in one of two packet formats, chosen by _lidarType. Start
 * stores the device address and runs Loop on a thread that retries after any exception. Loop calls
 * LidarTypeC or LidarTypeF; each binds a UdpClient to the host endpoint and loops forever. Both
 * loops collect points into a list until a packet carries a different frame number, then publish
 * the list as cachedLidar, count the frame and scan, record the interval and call Output.
 * Addresses and type take effect when a loop next starts, while mirroring, angle bias and
 * intensity use are read for every point.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LidarController.LidarTypes3D
{
    public class WLR720Lidar : Lidar3DIOObject
    {
        // host
        private string _hostIp = "192.168.2.88";
        private int _hostPort = 3001;
        // device
        private string _deviceIp = "192.168.2.86";
        private int _devicePort = 3333;
        // param
        private string _lidarType = "C";
        private bool _useReflex = true;
        private bool _mirror = true;
        // recv data
        private byte[] _recvData;
        // IP
        private IPAddress _deviceIpAddr;
        private IPEndPoint _device;
        private IPAddress _hostIpAddr;
        private IPEndPoint _host;
        private UdpClient _localclient;
        /// <summary>
        /// Degrees added to each azimuth after the optional mirroring.
        /// </summary>
        private float _angleBias;
        // 转换函数
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ushort ToUInt16RevLittle(byte[] value, int startIndex)
        {
            // Reads in host byte order. On a little-endian machine, bytes {0x28, 0x23} give 9000,
            // which the callers scale to 90.00 degrees.
            return BitConverter.ToUInt16(value, startIndex);
        }
        private UInt32 ToUInt32RevLittle(byte[] value, int startIndex)
        {
            // Copies the four bytes in their original order, so the result equals
            // BitConverter.ToUInt32 on value at startIndex.
            byte[] recv = {0,0,0,0};
            recv[3] = value[startIndex + 3];
            recv[2] = value[startIndex + 2];
            recv[1] = value[startIndex + 1];
            recv[0] = value[startIndex + 0];
            return BitConverter.ToUInt32(recv, 0);
        }
        private ushort ToUInt16Big(byte[] value, int startIndex)
        {
            byte[] recv = {0,0};
            // Swaps the two bytes. On a little-endian host, {0x01, 0x02} gives 0x0102 = 258.
            recv[0] = value[startIndex+1];
            recv[1] = value[startIndex+0];
            return BitConverter.ToUInt16(recv, 0);
        }
        private UInt32 ToUInt32Big(byte[] value, int startIndex)
        {
            byte[] recv = {0,0,0,0};
            // Reverses all four bytes, so on a little-endian host the value reads as big-endian.
            recv[0] = value[startIndex+3];
            recv[1] = value[startIndex+2];
            recv[2] = value[startIndex+1];
            recv[3] = value[startIndex+0];
            return BitConverter.ToUInt32(recv, 0);
        }

        #region SetParam
        /// <summary>
        /// These setters only store values, so address and type changes apply when LidarTypeC or
        /// LidarTypeF next starts.
        /// </summary>
        public void SetLidarType(string type) { _lidarType = type; }
        public void SetUseReflex(bool flag) { _useReflex = flag; }
        public void SetHostIp(string ip) { _hostIp = ip; }
        public void SetHostIpAndPort(string ip, int port) { _hostIp = ip; _hostPort = port; }
        public void SetDeviceIp(string ip) { _deviceIp = ip; }
        public void SetDeviceIpAndPort(string ip, int port) { _deviceIp = ip; _devicePort = port; }
        public void SetDevicePort(int port) { _devicePort = port; }
        public void SetAngleBias(float ang) { _angleBias = ang; }
        public void SetMirror(bool mir) { _mirror = mir; }

        #endregion

        private void Loop()
        {
            Console.WriteLine("WLR720Lidar16 Starting...");
            // A type other than "C" or "F" makes Loop return at once, and the loop in Start calls
            // it again.
            if (_lidarType.Equals("C"))
            {
                LidarTypeC();
            }
            else if (_lidarType.Equals("F"))
            {
                LidarTypeF();
            }
        }

        /// <summary>
        /// Start to findLidar
        /// </summary>
        public void Start(string ip)
        {
            Console.WriteLine("WLR720Lidar16 on " + ip);
            // Overwrites any address set earlier through SetDeviceIp.
            _deviceIp = ip;
            new Thread(() =>
            {
                Console.WriteLine("Try WLR720Lidar16");
                while (true)
                    try
                    {
                        is3D = true;
                        Loop();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("msg:" + ex.Message + ", stack:" + ex.StackTrace);
                        Thread.Sleep(1000);
                    }
            }).Start();
        }

        private void LidarTypeC()
        {
            _deviceIpAddr = IPAddress.Parse(_deviceIp);
            _device = new IPEndPoint(_deviceIpAddr, _devicePort);
            _hostIpAddr = IPAddress.Parse(_hostIp);
            _host = new IPEndPoint(_hostIpAddr, _hostPort);
            // Receive replaces _device with each packet's sender. Packets are filtered by length
            // and header, not by address. A client left by an earlier loop is closed first.
            _localclient?.Dispose();
            _localclient = new UdpClient(_host); //设置本机IP和端口号 

            Console.WriteLine($"[WLR720Lidar16C]WLR720Lidar16 starts streaming on port {_devicePort}");
            // Starting at -1 makes the first published scan number 0.
            scanC = -1;
            int thisFrame = -1;
            int nowChannelNum = 0;
            int channelNum_16 = 0;
            List<LidarPoint3D> frame = new List<LidarPoint3D>();
            var oldTime = DateTime.Now;

            while (true)
            {
                _recvData = _localclient.Receive(ref _device);//_localclient开始接收数据

                // Format C packets are 1253 bytes long, start with 0xFF 0xDD and declare 16
                // channels in byte 2.
                if (_recvData.Length != 1253)
                {
                    Console.WriteLine("[WLR720Lidar16C]recvData Length:" + _recvData.Length + ", does not match required: " + 1253 + "! ");
                    continue;
                }
                if (_recvData[0] != 0xff || _recvData[1] != 0xdd)
                {
                    Console.WriteLine("Head Flag not correct! recvData[0]:" + string.Format("{0:X2}", _recvData[0]) +
                            ", recvData[1]:" + string.Format("{0:X2}", _recvData[1]));
                    continue;
                }
                ushort recvChannelNum = _recvData[2];
                if (recvChannelNum != 0x10)
                {
                    Console.WriteLine("channelNum not correct! channelNum:" + recvChannelNum + ", does not match required: " + 0x10 + "! ");
                    continue;
                }

                // Byte 3 gives the block spacing and byte 4 the block count; only 1/18 and 2/9 are
                // decoded.
                ushort blockRatio   = _recvData[3];
                ushort blockIndex   = _recvData[4];
                // The frame number is a big-endian field at offset 1195.
                ushort recvFrame    = ToUInt16Big(_recvData, 1195);
                int    nMaxLuminance= 0;
                // Sets a minimum size for publishing a scan: more than 80 points for mode 1/18, or
                // more than 160 for 2/9. Until either mode has been seen, it stays 0.
                if (1 == blockRatio && 18 == blockIndex)
                {
                    channelNum_16 = 100; //16*18 (0:1:18)
                }
                else if (2 == blockRatio && 9 == blockIndex)
                {
                    channelNum_16 = 200; //16*9 (0:2:18)
                }

                // The first packet only records its frame number. Each later change publishes the
                // points gathered so far, before this packet's points are added.
                if (thisFrame != recvFrame)
                {
                    if (-1 != thisFrame)
                    {
                        nowChannelNum = 0;
                        cachedLidar = frame.ToArray();
                        frame.Clear();
                        this.frame++;
                        scanC++;
                        interval = (DateTime.Now - oldTime).TotalMilliseconds;
                        oldTime = DateTime.Now;
                        if(cachedLidar.Length > (channelNum_16 * 0.8))
                            Output();
                    }
                    thisFrame = recvFrame;
                }
                nowChannelNum++;
                if (1 == blockRatio && 18 == blockIndex)
                {
                    // There are 18 blocks of 66 bytes starting at offset 5, since 5 + 18·66 =
                    // 1193. Each block holds a 2-byte azimuth in hundredths of a degree, then 16
                    // channels of 4 bytes.
                    for (int n = 5, m = 1; n < 1193; n = n + 2 + 64, m++)
                    {
                        float azimuth = ToUInt16RevLittle(_recvData, n) * 0.01f;
                        for (int k = n + 2, i = 0; k < (n + 2 + 64); k = k + 4, i++)
                        {
                            // Distance is shifted left by 2, so it is multiplied by 4.
                            // Reflectivity is byte 3 of the channel. Channels 0–15 map to
                            // altitudes 14 down to -16 in steps of 2.
                            int distance = ToUInt16RevLittle(_recvData, k) << 2;
                            ushort reflexity = _recvData[k + 3];
                            nMaxLuminance = Math.Max(nMaxLuminance, reflexity);
                            int altitude = 14 - i * 2;
                            frame.Add(new LidarPoint3D
                            {
                                azimuth = (_mirror ? -azimuth : azimuth) + _angleBias,
                                altitude = altitude,
                                d = distance,
                                intensity = _useReflex ? (reflexity / ReflexRange) : 0.0f
                            });
                        }
                    }
                }
                else if (2 == blockRatio && 9 == blockIndex)
                {
                    // The step is 132 bytes, so 9 blocks are read at offsets 5, 137, …, 1061. In
                    // each step only the first 66-byte half is decoded.
                    for (int n = 5, m = 1; n < 1193; n = n + 2 + 64 + 2 + 64, m++)
                    {
                        float azimuth = ToUInt16RevLittle(_recvData, n) * 0.01f;
                        for (int k = n + 2, i = 0; k < (n + 2 + 64); k = k + 4, i++)
                        {
                            int distance = (ToUInt16RevLittle(_recvData, k) << 2);
                            ushort reflexity = _recvData[k + 3];
                            nMaxLuminance = Math.Max(nMaxLuminance, reflexity);
                            int altitude = 14 - i * 2;
                            frame.Add(new LidarPoint3D
                            {
                                azimuth = (_mirror ? -azimuth : azimuth) + _angleBias,
                                altitude = altitude,
                                d = distance,
                                intensity = _useReflex?(reflexity / ReflexRange):0.0f
                            });
                        }
                    }
                }
            }
        }

        private void LidarTypeF()
        {
            _deviceIpAddr = IPAddress.Parse(_deviceIp);
            _device = new IPEndPoint(_deviceIpAddr, _devicePort);
            _hostIpAddr = IPAddress.Parse(_hostIp);
            _host = new IPEndPoint(_hostIpAddr, _hostPort);
            // Binding to the host endpoint again on each retry needs that port to be free, so a
            // client left by an earlier loop is closed first.
            _localclient?.Dispose();
            _localclient = new UdpClient(_host); //设置本机IP和端口号 

            Console.WriteLine($"WLR720Lidar16 starts streaming on port {_devicePort}");
            scanC = -1;
            int thisFrame = -1;
            int nowChannelNum = 0;
            List<LidarPoint3D> frame = new List<LidarPoint3D>();
            var oldTime = DateTime.Now;

            while (true)
            {
                _recvData = _localclient.Receive(ref _device);//_localclient开始接收数据
                // Format F packets are 0x04EC = 1260 bytes long. The frame number is big-endian at
                // 1202.
                if (_recvData.Length != 0x04ec)
                {
                    Console.WriteLine("[WLR720Lidar16F]recvData Length:" + _recvData.Length + ", does not match required: " + 0x04ec + "! ");
                    continue;
                }

                ushort recvFrame  = ToUInt16Big(_recvData, 1202);
                int    nMaxLuminance = 0;
                {
                    if (thisFrame != recvFrame)
                    {
                        if (-1 != thisFrame)
                        {
                            nowChannelNum = 0;
                            cachedLidar = frame.ToArray();
                            frame.Clear();
                            this.frame++;
                            scanC++;
                            interval = (DateTime.Now - oldTime).TotalMilliseconds;
                            oldTime = DateTime.Now;
                            // Unlike format C, every completed frame is published regardless of
                            // its point count.
                            Output();
                        }
                        thisFrame = recvFrame;
                    }
                    nowChannelNum++;

                    // There are 15 blocks of 80 bytes covering offsets 0–1199. Each block holds a
                    // 0xFF 0xEE flag, a 2-byte azimuth and 19 channels of 4 bytes.
                    for (int n = 0, m = 1; n < 1200; n = n + 4 + 76, m++)
                    {
                        // A block with the wrong flag is skipped, but later blocks in the packet
                        // are still decoded.
                        if (_recvData[n+0] != 0xff || _recvData[n+1] != 0xee)
                        {
                            Console.WriteLine("[WLR720Lidar16]Head Flag not correct! recvData[0]:" + string.Format("{0:X2}", _recvData[0]) +
                            ", recvData[1]:" + string.Format("{0:X2}", _recvData[1]));
                            continue;
                        }
                        float azimuth = ToUInt16RevLittle(_recvData, n + 2) * 0.01f;
                        int altitudeNum = 0;
                        for (int k = n + 4, i = 1; k < (n + 4 + 76); k = k + 4, i++)
                        {
                            int distance = ToUInt16RevLittle(_recvData, k) << 2;
                            ushort reflexity = _recvData[k+3];
                            nMaxLuminance = Math.Max(nMaxLuminance, reflexity);
                            int altitude = 0;
                            // Channels 1, 6, 10 and 15 are placed at altitude 0. The other 15
                            // channels take 14, 12, …, 2 and then -2, …, -16, because altitudeNum
                            // skips 7, which would give 0.
                            if(1 == i || 6 == i || 10 == i || 15 == i) altitude = 0;
                            else
                            {
                                if(7 == altitudeNum) {altitudeNum++;}
                                altitude = 14 - altitudeNum * 2;
                                altitudeNum++;
                            }
                            frame.Add(new LidarPoint3D
                            {
                                azimuth = (_mirror ? -azimuth : azimuth) + _angleBias,
                                altitude = altitude,
                                d = distance,
                                intensity = _useReflex?(reflexity / ReflexRange):0.0f
                            });
                        }
                    }
                }
            }
        }
    }
}
