/*
 * Polls a 2D sensor over TCP by sending a fixed request telegram in a loop and parsing the
 * space-separated hexadecimal fields of each reply into a scan. New frames are published through
 * the base class's cachedLidar, frame, scanC, interval and output(), and a repeated frame number
 * is skipped.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LidarController.LidarTypes
{
	// LMS511 lidar
	internal class LMS511 : Lidar2DIOObject
	{
		public LMS511(string url)
		{
			// An address of the form host:port selects the port; a bare host uses 2112.
			var s = url.Split(':');
			if (s.Length == 2)
				Start(s[0], int.Parse(s[1]));
			else
				Start(s[0]);

		}

		public byte[] stringToHex(string str)
		{
			return str.Split(' ').Select(s => (byte)Convert.ToInt16(s, 16)).ToArray();
		}
		
		private void Start(string ip, int port = 2112)
		{
			new Thread(() =>
			{
				try
				{
					byte[] cmd_buf = stringToHex("02 73 52 4E 20 4C 4D 44 73 63 61 6E 64 61 74 61 03");

					Console.WriteLine("Start connect to LMS511");

					using TcpClient client = new TcpClient(ip, port);

					short prevFrameID = 0;

					NetworkStream stream = client.GetStream();
					byte[] buf = new byte[10240];
					DateTime intervalCheck = DateTime.Now;
					while (true)
					{

						stream.Write(cmd_buf, 0, cmd_buf.Length);
						int rd = stream.Read(buf, 0, 10240);
						// A reply ends with byte 0x03, so reading continues until that byte is
						// last. A reply longer than 10240 bytes leaves no room, Read returns 0,
						// and the telegram counts as cut short.
						while (buf[rd - 1] != 0x03)
						{
							int more = stream.Read(buf, rd, 10240 - rd);
							if (more == 0) throw new Exception("telegram cut short");
							rd += more;
						}
						string[] split = Encoding.ASCII.GetString(buf, 0, rd).Split(' ');


						short frameID = (short)Convert.ToInt32(split[8], 16);

						if (frameID == prevFrameID)
						{
							Thread.Sleep(1);
							continue;
						}

						// Adds the counter's step so that skipped frames are counted: 5 then 8
						// adds 3. The first frame adds its whole counter, since the previous value
						// starts at 0.
						scanC += frameID - prevFrameID;
						frame++;
						prevFrameID = frameID;


						// Start angle and step are in ten-thousandths of a degree, so 5000 gives
						// 0.5.
						float angStart = Convert.ToInt32(split[23], 16) / 10000.0f;
						float resolution = Convert.ToInt32(split[24], 16) / 10000.0f;
						int numberOfPoints = Convert.ToInt32(split[25], 16);
						cachedLidar = split.Skip(26).Take(numberOfPoints).Select((p, i) => { var th = angStart + resolution * i; return new LidarPoint2D() { th = (mirror ? -th : th) + angleBias, d = Convert.ToInt32(p, 16), intensity = 0.0f }; }).ToArray();

						interval = (DateTime.Now - intervalCheck).TotalMilliseconds;
						intervalCheck = DateTime.Now;
						output();
					}
				}
				catch (Exception e)
				{
					Console.WriteLine("LMS511 connection failed... restart in 3s:" + e.Message);
					Thread.Sleep(3000);
					// Start launches a new thread, so this thread ends and the retry begins with
					// fresh state.
					Start(ip, port);
				}
			}).Start();
		}
	}
}
