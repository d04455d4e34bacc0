/*
 * Receives Cartesian point packets from a 3D scanner over UDP and groups them into rotations by
 * packet timestamp. Start stores the local and scanner addresses and runs Loop on a named thread,
 * retrying one second after any exception. Loop converts each point to azimuth, altitude and
 * distance, and judge picks lastFrame or newFrame for each point. Loop publishes lastFrame when a
 * packet's time runs 1.1 intervals past its start. A separate command path frames a request with a
 * sequence number and CRC-16, sends it, waits for one reply and logs the reply's bytes.
 */
using Medulla.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LidarController.LidarTypes3D
{
    class Mid360 : Lidar3DIOObject
    {
        public string computerIp { get; set; } = "";
        public string lidarIp { get; set; } = "";
        /// <summary>
        /// Rotation length in the units of lidarTic, which is the packet timestamp divided by 1 000
        /// 000; defaults to 100.
        /// </summary>
        [IOObjectMonitor]
        public double ScanInterval = 100;
        [IOObjectMonitor]
        public double RealInterval;

        /// <summary>
        /// Static, so every instance shares one counter. It is incremented before each command, so
        /// the first command carries 1, and the ushort wraps back to 0 after 65535.
        /// </summary>
        static ushort sequenceNum = 0;

        public void Loop()
        {
            Console.WriteLine("Listen to mid360 point cloud, lidarIp:" + lidarIp);
            //Receive point cloud data.
            using UdpClient lidarRecPointsUdpClient = new UdpClient();
            // Listens on the given local address; the sender is checked against lidarIp for each
            // packet below.
            lidarRecPointsUdpClient.Client.Bind(new System.Net.IPEndPoint(IPAddress.Parse(computerIp), 56301)); //56301 PointDataPort
            IPAddress lidarAddress = IPAddress.Parse(lidarIp);
            IPEndPoint senderRecPointsEndPoint = new IPEndPoint(lidarAddress, 56300); //get point cloud from 56300.

            long ticLast = 0;
            List<LidarPoint3D> lastFrame = new List<LidarPoint3D>();
            long ticNew = 0;
            List<LidarPoint3D> newFrame = new List<LidarPoint3D>();

            long lastFrameStart = 0;
            List<LidarPoint3D> target = null;
            while (true)
            {
                byte[] msgData = lidarRecPointsUdpClient.Receive(ref senderRecPointsEndPoint);
                // Packets from other hosts or shorter than the 36-byte header are skipped.
                if (!senderRecPointsEndPoint.Address.Equals(lidarAddress) || msgData.Length < 36)
                {
                    Console.WriteLine("Invalid UDP package received!");
                    continue;
                }
                UInt16 frame_index = BitConverter.ToUInt16(msgData, 3);
                ushort dot_num = BitConverter.ToUInt16(msgData, 5);
                // Each point takes 14 bytes after the 36-byte header, so 96 points need 36 + 1344
                // = 1380 bytes; shorter packets are dropped.
                if (36 + dot_num * 14 > msgData.Length)
                {
                    Console.WriteLine("Invalid UDP package received!");
                    continue;
                }
                byte timestamp_type = msgData[11];
                ulong timestamp;

                // The timestamp is read little-endian at byte 28 and applies to every point of the
                // packet.
                timestamp = BitConverter.ToUInt64(msgData, 28);
                long lidarTic = (long)(timestamp / 1000000);
                for (int I = 0; I < dot_num; I++)
                {
                    byte reflectivity = msgData[36 + I * 14 + 12];
                    // x, y and z are little-endian 32-bit integers at offsets 0, 4 and 8 within
                    // the point, with reflectivity at offset 12.
                    int x = BitConverter.ToInt32(msgData, 36 + I * 14);
                    int y = BitConverter.ToInt32(msgData, 36 + I * 14 + 4);
                    int z = BitConverter.ToInt32(msgData, 36 + I * 14 + 8);
                    // Angles are in degrees. Azimuth is wrapped into [0, 360), so a point at x 0,
                    // y −1 has atan2 −90 and becomes 270.
                    double alt = Math.Atan2(z, Math.Sqrt((double)x * x + (double)y * y)) / Math.PI * 180;
                    double azi = Math.Atan2(y, x) / Math.PI * 180;
                    azi = azi - Math.Floor(azi / 360) * 360;
                    // d is the straight-line length in the raw coordinate units, and progression
                    // is the wrapped azimuth as a fraction of a turn.
                    LidarPoint3D pp = new LidarPoint3D
                    {
                        azimuth = (float)(azi),
                        altitude = (float)alt,
                        d = (float)(Math.Sqrt((double)x * x + (double)y * y + (double)z * z)),
                        intensity = reflectivity,
                        progression = (float)(azi / 360),
                    };

                    {
                        // judge sets target for each point, but lidarTic is the same for the whole
                        // packet, so all kept points of a packet land in one list.
                        if (!judge()) continue;
                        target.Add(pp);
                    }
                }
                // Closes lastFrame once packet time is more than 1.1 intervals past its start:
                // with ScanInterval 100 and ticLast 5000, a packet at 5111 publishes it.
                if (lidarTic - ticLast > ScanInterval * 1.1)
                {
                    int frameByScan = 1;
                    // Counts rotations missed between frame starts: a gap of 300 at ScanInterval
                    // 100 rounds to 3.
                    if (lastFrameStart != 0 && (ticLast - lastFrameStart) > ScanInterval * 1.3f) frameByScan = (int)Math.Round((ticLast - lastFrameStart) / ScanInterval);
                    scanC += frameByScan;
                    frame++;
                    cachedLidar = lastFrame.ToArray();
                    Output();
                    RealInterval = ticLast - lastFrameStart;
                    lastFrame = newFrame;
                    newFrame = new List<LidarPoint3D>();
                    lastFrameStart = ticLast;
                    // ticNew is set only below, never by judge, so ticLast advances by exactly
                    // ScanInterval per completion. With ticLast 5000, it stays 5000 at the first
                    // completion, then becomes 5100, 5200 and so on until it catches up with the
                    // stream.
                    if (ticNew != 0) ticLast = ticNew;  //jump over
                    ticNew = (long)(ticLast + ScanInterval); //assume next frames
                }

                // The first packet sets ticLast. Within 10% of an interval of ticLast the point
                // goes to lastFrame, and more than 30% earlier it is dropped. Anything else,
                // including much later times, goes to newFrame.
                bool judge()
                {
                    target = lastFrame;
                    if (ticLast == 0)
                    { //the first frame.
                        ticLast = lidarTic;

                        return true;
                    }

                    if (ticLast - ScanInterval * 0.1 < lidarTic && lidarTic < ticLast + ScanInterval * 0.1) //some limit error
                        return true;
                    else
                    {
                        target = newFrame;
                        if (lidarTic < ticLast - ScanInterval * 0.3)
                            //this is previous, wrong data.
                            return false; //ignore
                        else
                            return true;
                    }
                }
            }
        }

        /// <summary>
        /// Sends command 0x0102 without payload. Byte 24 of a reply longer than 24 bytes is the
        /// return code, and only 0 leads to parsing.
        /// </summary>
        private void SendInformationPushCommand(UdpClient client, IPEndPoint endPoint)
        {
            Console.WriteLine("Sending 0x0102 LiDAR Information Push command to inquire configuration...");
            var response = SendCommand(client, endPoint, 0x0102, null);
            if (response != null && response.Length > 24)
            {
                byte returnCode = response[24];
                Console.WriteLine($"Information Push response - Return code: 0x{returnCode:X2}");
                if (returnCode == 0x00)
                {
                    Console.WriteLine("Successfully received LiDAR information");
                    ParseLidarInformation(response);
                }
                else
                {
                    Console.WriteLine($"Information Push failed with return code: 0x{returnCode:X2}");
                }
            }
        }


        /// <summary>
        /// Builds a 24-byte header: 0xAA, 0x01, total length little-endian at bytes 2–3, sequence
        /// number at 5–6, command id at 8–9, zeros through byte 21 and the CRC at 22–23. Any
        /// payload is copied after the header.
        /// </summary>
        private byte[] SendCommand(UdpClient client, IPEndPoint endPoint, ushort cmdId, byte[] payload)
        {
            int headerLength = 24;
            int payloadLength = payload?.Length ?? 0;
            int totalLength = headerLength + payloadLength;

            byte[] command = new byte[totalLength];

            // Generate command
            command[0] = 0xAA;
            command[1] = 0x01;
            command[2] = (byte)(totalLength & 0xFF);
            command[3] = (byte)((totalLength >> 8) & 0xFF);
            command[4] = 0x00;
            command[5] = (byte)(++sequenceNum & 0xFF);
            command[6] = (byte)((sequenceNum >> 8) & 0xFF);
            command[7] = 0x00;
            command[8] = (byte)(cmdId & 0xFF);
            command[9] = (byte)((cmdId >> 8) & 0xFF);
            command[10] = 0x00;
            command[11] = 0x00;

            for (int i = 12; i < 22; i++)
                command[i] = 0x00;

            if (payload != null && payloadLength > 0)
            {
                System.Array.Copy(payload, 0, command, headerLength, payloadLength);
            }


            // The CRC covers the first totalLength − 2 bytes; without payload, that is exactly
            // bytes 0–21 ahead of the CRC field.
            ushort crc = CalculateCRC16(command, totalLength - 2);
            command[22] = (byte)(crc & 0xFF);
            command[23] = (byte)((crc >> 8) & 0xFF);

            client.Send(command, command.Length, endPoint);
            Console.WriteLine($"Sent command 0x{cmdId:X4}, length: {totalLength}");

            try
            {
                // Wait for response
                IPEndPoint responseEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Blocks until any datagram arrives, from any sender. Any exception here yields
                // null, which SendInformationPushCommand treats as no reply.
                byte[] response = client.Receive(ref responseEndPoint);
                Console.WriteLine($"Received response, length: {response.Length}");
                return response;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error receiving response: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Only logs: the 24 header bytes in hex and at most 32 bytes after them. Nothing is
        /// stored.
        /// </summary>
        private void ParseLidarInformation(byte[] response)
        {
            if (response.Length < 25)
            {
                Console.WriteLine("Response too short to parse");
                return;
            }

            Console.WriteLine($"LiDAR Information Response:");
            Console.WriteLine($"  Response length: {response.Length}");
            Console.WriteLine($"  Header: {string.Join(" ", response.Take(24).Select(b => $"{b:X2}"))}");

            if (response.Length > 24)
            {
                Console.WriteLine($"  Data section: {string.Join(" ", response.Skip(24).Take(Math.Min(32, response.Length - 24)).Select(b => $"{b:X2}"))}");
            }
        }


        /// <summary>
        /// MSB-first CRC-16 with polynomial 0x1021, initial value 0 and no final XOR, the
        /// CRC-16/XMODEM parameters; a length of 0 returns 0.
        /// </summary>
        private ushort CalculateCRC16(byte[] data, int length)
        {
            ushort crc = 0;
            ushort poly = 0x1021;

            for (int i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ poly);
                    else
                        crc <<= 1;
                }
            }
            return crc;
        }
        /// <summary>
        /// Loop parses lidarIp only when it starts, so a running Loop keeps listening to the old
        /// address until it throws and restarts.
        /// </summary>
        public void UseLivoxIP(string livoxIp) => lidarIp = livoxIp;
        /// <summary>
        /// Returns at once; the worker thread is named after the scanner address and never ends.
        /// </summary>
        public void Start(string compip, string lidarip)
        {
            computerIp = compip;
            lidarIp = lidarip;
            Console.WriteLine("LivoxMid360 on local ip " + compip + ", listen to " + lidarIp);
            Thread th = new Thread(() =>
            {
                Console.WriteLine("Try LivoxMid360");
                while (true)
                {
                    try
                    {
                        Loop();
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("msg:" + err.Message + ", stack:" + err.StackTrace);
                        Thread.Sleep(1000);
                    }
                }
            });
            th.Name = "Livox_" + lidarip;
            th.Start();
        }
    }
}
