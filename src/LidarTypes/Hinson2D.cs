/*
 * Streams 2D scans from a TCP sensor. After sending a start command, it reads packets made of a
 * 16-byte header plus 4 bytes per point, and interpolates each point's angle from the header's
 * start and end angles. Points collect until a packet's end angle is below its start angle. That
 * revolution is then published through the base class's cachedLidar, frame, interval and output(),
 * with output() held back until frame exceeds 10 while the loop period is measured. Start runs
 * Loop on its own thread and reconnects after failures.
 */
using Medulla.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace LidarController.LidarTypes
{
	//Hinson-lidar
	internal class Hinson2D : Lidar2DIOObject
	{
		[IOObjectMonitor()]
		public double loopTimeMs = 0.0;


		private string _ip;
		private int _port = 8080;
		/// <summary>
		/// Reads two bytes as a big-endian value: bytes 0x01 0x2C give 300.
		/// </summary>
		private ushort ToUInt16Rev(byte[] value, int startIndex) => (ushort)(value[startIndex + 1] | (value[startIndex]) << 8);

		public void Loop()
		{
			using TcpClient client = new TcpClient(_ip, _port);
			NetworkStream ntStream = client.GetStream();
			if (ntStream.CanWrite)
			{
				byte[] command = { 0x52, 0x41, 0x75, 0x74, 0x6F, 0x01, 0x87, 0x80 };
				ntStream.Write(command, 0, command.Length);
			}
			var buffer = new List<LidarPoint2D>();
			Console.WriteLine($"Hinson 2d lidar Start streaming on port {_port}");
			int counted = 0;
			float th = 0;
			bool syncing = true;



			DateTime firstFrameTime = DateTime.Now;
			DateTime now = DateTime.Now;

			while (true)
			{
				byte[] header = new byte[16];
				ntStream.ReadExactly(header, 0, 16);
				// Every packet must begin with the four-byte marker; anything else throws, which
				// makes Start reconnect.
				if (header[0] != 'H' || header[1] != 'I' || header[2] != 'S' || header[3] != 'N')
					throw new Exception("Bad header:" + String.Join(" ", header.Select(p => $"{p:X2}")));

				var _circle = false;
				//Head zone
				ushort startDegree = ToUInt16Rev(header, 4);
				if (syncing)
					th = startDegree;


				ushort endDegree = ToUInt16Rev(header, 6);
				// An end angle below the start angle means the packet crosses zero, so 360 is
				// added and the revolution closes after this packet. Example: start 350 and end 10
				// give an end of 370.
				if (endDegree < startDegree)
				{
					endDegree += 360;
					_circle = true;
				}



				ushort num = ToUInt16Rev(header, 8);
				ushort sumScan = ToUInt16Rev(header, 10);
				ushort block = ToUInt16Rev(header, 12);
				// Angle step between points; with start 350, end 370 and a block of 21, delta is
				// 20 / 20 = 1 degree.
				float delta = (float)(endDegree - startDegree) / (float)(block - 1);
				ushort timestamp = ToUInt16Rev(header, 14);


				//Data zone
				byte[] data = new byte[num * 4];
				ntStream.ReadExactly(data, 0, num * 4);

				for (int i = 0; i < num; i++)
				{
					// Distance and intensity are read in the machine's byte order, unlike the
					// big-endian header fields.
					ushort rawDistance = BitConverter.ToUInt16(data, i * 4);
					if (rawDistance == 0xFF_FF)
						rawDistance = 0;

					short intensity = BitConverter.ToInt16(data, i * 4 + 2);
					buffer.Add(new LidarPoint2D() { th = (mirror ? -th : th) + angleBias, d = rawDistance, intensity = intensity });
					th += delta;
				}

				counted += num;

				if (counted >= sumScan)
				{
					syncing = true;
					counted = 0;
				}

				if (_circle)
				{
					cachedLidar = buffer.ToArray();
					frame++;
					interval = (DateTime.Now - now).TotalMilliseconds;
					now = DateTime.Now;

					if (frame == 1)
					{
						firstFrameTime = DateTime.Now;

					}
					else if (frame == 11)
					{
						// At the eleventh revolution, the time since the first one divided by ten
						// gives the mean revolution period.
						loopTimeMs = (DateTime.Now - firstFrameTime).TotalMilliseconds / 10.0;
					}
					else if (loopTimeMs > 0)
					{
						// Later revolutions add the number of periods that elapsed, so skipped
						// revolutions are counted: 200 ms over a 100 ms period adds 2.
						scanC += (int)Math.Round(interval / loopTimeMs);
					}

					if (frame > 10)
						output();

					buffer = new List<LidarPoint2D>();
				}
			}
		}
		public void Stop(TcpClient client)
		{
			Console.WriteLine("LE50711Lidar Stopping...");

			NetworkStream ntStream = client.GetStream();
			if (ntStream.CanWrite)
			{
				byte[] command = { 0x52, 0x41, 0x75, 0x74, 0x6F, 0x00, 0x46, 0x40 };
				ntStream.Write(command, 0, command.Length);
			}
		}

		public void Start(string ip)
		{
			Console.WriteLine("Start Hinson 2d Lidar on " + ip);
			_ip = ip;
			new Thread(() =>
			{
				while (true)
				{
					try
					{
						Loop();
						break;
					}
					catch (Exception e)
					{
						Console.WriteLine($"Hinson 2d lidar connection failed, msg:{e.Message}, stack:{e.StackTrace}");
						Thread.Sleep(1000);
					}
				}
			}).Start();
		}
	}
}
