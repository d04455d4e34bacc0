using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LidarController;
using Xunit;

// Driver threads keep their sockets for the life of the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LidarController.Tests
{
    // Does the host's part (MainIOObject.init) and the device's part on 127.0.0.1.
    static class Host
    {
        static readonly MainIOObject main = new MainIOObject();

        public static T Init<T>(string type, params object[] args) where T : Medulla.Types.IOObject
        {
            var o = main.init(type, args);
            Assert.NotNull(o);
            var io = Assert.IsAssignableFrom<T>(o);
            io.Name = type + "-" + Guid.NewGuid().ToString("N");
            return io;
        }

        // Drivers are internal to the plug-in; the host reaches their Start and settings by reflection.
        public static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method).Invoke(o, args);

        public static void Set(object o, string field, object value) => Field(o.GetType(), field).SetValue(o, value);

        // declaring names the class that holds a private field, when it is a base of o's type.
        public static T Get<T>(object o, string field, Type declaring = null) => (T)Field(declaring ?? o.GetType(), field).GetValue(o);

        static System.Reflection.FieldInfo Field(Type t, string field) =>
            t.GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        public static void WaitFor(Func<bool> ok, int ms = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!ok() && DateTime.Now < end) Thread.Sleep(20);
            Assert.True(ok());
        }

        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "lidar-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreeUdpPort()
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        // Runs act with no garbage collection, so a socket a driver leaves open is not closed by its
        // finalizer meanwhile, as in a host that allocates little.
        public static void WithoutGC(Action act)
        {
            Assert.True(GC.TryStartNoGCRegion(50_000_000));
            try { act(); }
            finally { GC.EndNoGCRegion(); }
        }

        public static void Send(int port, byte[] data)
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            u.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        // Plays a UDP device: sends packet(0), packet(1), ... every few ms until ok() holds.
        public static void Stream(int port, Func<int, byte[]> packet, Func<bool> ok)
        {
            using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var end = DateTime.Now.AddMilliseconds(15000);
            for (int n = 0; !ok() && DateTime.Now < end; n++)
            {
                var b = packet(n);
                u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, port));
                Thread.Sleep(2);
            }
            Assert.True(ok());
        }

        static readonly System.Collections.Concurrent.ConcurrentBag<IDisposable> devices = new System.Collections.Concurrent.ConcurrentBag<IDisposable>();

        // Runs a TCP device on a background thread; serve gets each accepted connection's stream.
        public static TcpListener Device(int port, Action<NetworkStream> serve)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            devices.Add(l);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = l.AcceptTcpClient();
                        devices.Add(c);
                        new Thread(() => { try { serve(c.GetStream()); } catch { } }) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return l;
        }

        // Stops the devices and closes their connections, so their drivers stop streaming once the
        // test that started them ends.
        public static void CloseDevices()
        {
            while (devices.TryTake(out var d)) d.Dispose();
        }
    }
}
