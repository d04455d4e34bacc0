/*
 * Streams 2D scans from a sensor that sends line-delimited JSON-RPC over TCP. The constructor
 * starts a thread that calls Start again after every failure. Start requests streaming, parses
 * each line into ScanDataJson, decodes its base64 range and intensity arrays, and gives each
 * sample an angle inside its block's 33.75-degree sector. Blocks 0 to 7 cover 0 to 270 degrees.
 * Samples build up across blocks, and the arrival of the next block 0 publishes the gathered
 * revolution through the base class's cachedLidar, frame, interval and output().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace LidarController.LidarTypes
{
    internal class LTME02A : Lidar2DIOObject
    {
        private String IP;
        private int port = 2105;
        public LTME02A(string IP)
        {
            Console.Write("LTME02A on " + IP);
            this.IP = IP;
            new Thread(() =>
            {
                Console.WriteLine("Try LTME02A");
                while (true)
                {
                    try
                    {
                        Start();
                    }
                    catch (Exception e)
                    {
                        // Any exception from Start is logged, and a new connection is tried after
                        // one second.
                        Console.WriteLine($"msg:{e.Message}, stack:{e.StackTrace}");
                        Thread.Sleep(1000);
                    }
                }
            }).Start();
        }


        public void Start()
        {
            Console.WriteLine("LTME02 starting....");
            using TcpClient client = new TcpClient(IP, port);
            NetworkStream ntStream = client.GetStream();

            if (ntStream.CanWrite)
            {
                // The request is a single JSON object followed by CRLF.
                var json = new { jsonrpc = "2.0", method = "scan/startStreaming", id = 1 };
                string jsonString = JsonConvert.SerializeObject(json);
                byte[] bytes = System.Text.Encoding.Default.GetBytes(jsonString + "\r\n");
                ntStream.Write(bytes, 0, bytes.Length);
                Console.WriteLine("Sent ....");
            }

            // These parallel lists hold one revolution's samples in arrival order; they are
            // replaced, not cleared, after each publish.
            var points = new List<LidarPoint2D>();
            var angles = new List<float>();
            var distances = new List<int>();
            var intensities = new List<float>();

            DateTime now = DateTime.Now;

            using (StreamReader reader = new StreamReader(ntStream))
            {
                while (true)
                {
                    string jsonMsg = reader.ReadLine();
                    ScanDataJson scan = JsonConvert.DeserializeObject<ScanDataJson>(jsonMsg);

                    // Lines with no method, such as the reply to the request, carry no scan data.
                    if (scan.Method == null)
                    {
                        continue;
                    }

                    var block = scan.Params.block;

                    // Block 0 starts a revolution, so the samples gathered so far are published
                    // before this block is decoded. If the first message is block 0, an empty scan
                    // is published.
                    if (block == 0)
                    {
                        for (int i = 0; i < angles.Count; i++)
                        {
                            points.Add(new LidarPoint2D() { th = angles[i], d = distances[i], intensity = intensities[i] / ReflexRange });
                        }

                        cachedLidar = points.ToArray();
                        points = new List<LidarPoint2D>();
                        angles = new List<float>();
                        distances = new List<int>();
                        intensities = new List<float>();

                        frame++;
                        interval = (DateTime.Now - now).TotalMilliseconds;
                        now = DateTime.Now;
                        output();
                    }

                    // Only the first layer is used. Ranges take two bytes per sample and
                    // intensities one, so ranges must hold at least twice as many bytes as
                    // intensities.
                    var rawRanges = Convert.FromBase64String(scan.Params.layers[0].ranges);
                    var rawIntensities = Convert.FromBase64String(scan.Params.layers[0].intensities);

                    // Block 0, and any block number outside 1 to 7, keeps the first sector, 0 to
                    // 33.75 degrees.
                    float offset = 0;
                    float blockEnd = 33.75f;

                    if (block == 1)
                    {
                        offset = 33.75f;
                        blockEnd = 67.5f;
                    }

                    if (block == 2)
                    {
                        offset = 67.5f;
                        blockEnd = 101.25f;
                    }

                    if (block == 3)
                    {
                        offset = 101.25f;
                        blockEnd = 135f;
                    }

                    if (block == 4)
                    {
                        offset = 135f;
                        blockEnd = 168.75f;
                    }

                    if (block == 5)
                    {
                        offset = 168.75f;
                        blockEnd = 202.5f;
                    }

                    if (block == 6)
                    {
                        offset = 202.5f;
                        blockEnd = 236.25f;
                    }

                    if (block == 7)
                    {
                        offset = 236.25f;
                        blockEnd = 270f;
                    }

                    for (int i = 0; i < rawIntensities.Length; i++)
                    {
                        // Samples are spread so the first lands on offset and the last on
                        // blockEnd. Example: 226 samples in block 1 step by 33.75 / 225 = 0.15
                        // degrees, running from 33.75 to 67.5.
                        var angle = offset + ((blockEnd - offset) / (rawIntensities.Length - 1)) * i;

                        // Ranges are read in the machine's byte order.
                        var dist = BitConverter.ToUInt16(rawRanges, i * 2);
                        var inte = rawIntensities[i]; // intensity

                        angles.Add(angle);
                        distances.Add(dist);
                        intensities.Add(inte);
                    }
                }
            }
        }

        /// <summary>
        /// Maps one streamed JSON-RPC message; Params and Layers bind by property name.
        /// </summary>
        public class ScanDataJson
        {
            // json format
            [JsonProperty("jsonrpc")]
            public string Jsonrpc { get; set; }
            [JsonProperty("method")]
            public string Method { get; set; }
            [JsonProperty("params")]
            public Params Params { get; set; }
        }

        public class Params
        {
            public int block { get; set; }
            public long timestamp { get; set; }
            public Layers[] layers { get; set; }
        }

        public class Layers
        {
            public string ranges { get; set; }
            public string intensities { get; set; }
        }
    }
}
