/*
 * Exposes the lidar driver classes in this assembly by name and builds one on request. The
 * constructor collects every top-level type whose full name contains LidarTypes, and init matches
 * a requested name against them and calls a constructor chosen by argument count.
 */
using Medulla.Types;
using CycleGUI;
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Linq;

namespace LidarController
{
    public class MainIOObject: IOObject
    {
        public string[] availableLidarTypes;
        private Func<Type>[] LidarTypes;

        public MainIOObject()
        {
            Console.WriteLine($"[Lidar] init");

            var types = Assembly.GetExecutingAssembly().GetTypes();
            // Full names containing + are nested types, so helper classes such as
            // LTME02A.ScanDataJson are left out.
            var lidarTypes = types.Where(t => (t.FullName.Contains("LidarTypes") || t.FullName.Contains("LidarTypes3D")) && !t.FullName.Contains("+"));
            LidarTypes = lidarTypes.Select(e => (Func<Type>)(() => e)).ToArray();
            availableLidarTypes = lidarTypes.Select(t => t.Name).ToArray();
        }

        [Category("Module"), Description("Available Lidar Types for 'init' command")]
        public string[] AvailableLidarTypes => availableLidarTypes;

        public object init(string typeName, object[] args)
        {
            Console.WriteLine($"[Lidar {typeName}] init with [{string.Join(",", args)}]");
            try
            {
                for (var i = 0; i < availableLidarTypes.Length; i++)
                {
                    // The match is a substring test, so the first name in the array that contains
                    // typeName wins, and the first constructor with as many parameters as args is
                    // invoked. If no such constructor exists, indexing the empty array throws, the
                    // error is logged and null is returned.
                    if (availableLidarTypes[i].Contains(typeName))
                        return LidarTypes[i].Invoke().GetConstructors().Where(info => info.GetParameters().Length == args.Length).ToArray()?[0].Invoke(args);
                }
                Console.WriteLine($"No such lidar...");
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Lidar {typeName}] init {string.Join(",", args)} failed:{e.Message}, stack:\n{e.StackTrace}");
            }
            return null;
        }
    }
}
