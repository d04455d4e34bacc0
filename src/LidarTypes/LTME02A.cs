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
                var json = new { jsonrpc = "2.0", method = "scan/startStreaming", id = 1 };
                string jsonString = JsonConvert.SerializeObject(json);
                byte[] bytes = System.Text.Encoding.Default.GetBytes(jsonString + "\r\n");
                ntStream.Write(bytes, 0, bytes.Length);
                Console.WriteLine("Sent ....");
            }

            var lst1 = new List<LidarPoint2D>();
            var lst2 = new List<float>();
            var lst3 = new List<int>();
            var lst4 = new List<float>();

            DateTime now = DateTime.Now;

            using (StreamReader reader = new StreamReader(ntStream))
            {
                while (true)
                {
                    string jsonMsg = reader.ReadLine();
                    ScanDataJson Jsons = JsonConvert.DeserializeObject<ScanDataJson>(jsonMsg);

                    if (Jsons.Method == null)
                    {
                        continue;
                    }

                    var block = Jsons.Params.block;

                    if (block == 0)
                    {
                        for (int i = 0; i < lst2.Count; i++)
                        {
                            lst1.Add(new LidarPoint2D() { th = lst2[i], d = lst3[i], intensity = lst4[i] / ReflexRange });
                        }

                        cachedLidar = lst1.ToArray();
                        lst1 = new List<LidarPoint2D>();
                        lst2 = new List<float>();
                        lst3 = new List<int>();
                        lst4 = new List<float>();

                        frame++;
                        interval = (DateTime.Now - now).TotalMilliseconds;
                        now = DateTime.Now;
                        output();
                    }

                    var raw1 = Convert.FromBase64String(Jsons.Params.layers[0].ranges);
                    var raw2 = Convert.FromBase64String(Jsons.Params.layers[0].intensities);

                    float offset = 0;
                    float beam = 33.75f;

                    if (block == 1)
                    {
                        offset = 33.75f;
                        beam = 67.5f;
                    }

                    if (block == 2)
                    {
                        offset = 67.5f;
                        beam = 101.25f;
                    }

                    if (block == 3)
                    {
                        offset = 101.25f;
                        beam = 135f;
                    }

                    if (block == 4)
                    {
                        offset = 135f;
                        beam = 168.75f;
                    }

                    if (block == 5)
                    {
                        offset = 168.75f;
                        beam = 202.5f;
                    }

                    if (block == 6)
                    {
                        offset = 202.5f;
                        beam = 236.25f;
                    }

                    if (block == 7)
                    {
                        offset = 236.25f;
                        beam = 270f;
                    }

                    for (int i = 0; i < raw2.Length; i++)
                    {
                        var angle = offset + ((beam - offset) / (raw2.Length - 1)) * i;

                        var dist = BitConverter.ToUInt16(raw1, i * 2);
                        var inte = raw2[i]; // intensity

                        lst2.Add(angle);
                        lst3.Add(dist);
                        lst4.Add(inte);
                    }
                }
            }
        }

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
