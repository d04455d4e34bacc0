// Does the host's part: creates MainIOObject, lists the lidar types and inits the one named on the
// command line with the remaining arguments, then keeps the process alive for the driver threads.
using System;
using System.Linq;
using System.Threading;
using LidarController;

var main = new MainIOObject();
Console.WriteLine("Available lidar types: " + string.Join(", ", main.AvailableLidarTypes));
if (args.Length == 0) return;
var lidar = main.init(args[0], args.Skip(1).Cast<object>().ToArray());
Console.WriteLine(lidar == null ? "init failed" : "started " + lidar.GetType().FullName);
if (lidar != null) Thread.Sleep(Timeout.Infinite);
