// Stand-in for the robotics host framework (Medulla, Medulla.Types, Medulla.User), which no
// registry serves. It holds only the members this plug-in calls; the real host also watches the
// attributed members, serves the web utilities and shows the panels.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using CycleGUI;

namespace Medulla
{
    public static class Hedingben
    {
        /// <summary>Host toast; the stand-in prints it, once per key until the text changes.</summary>
        public static void ToastText(string text, string key) => FundamentalLib.Zalsazo.ToastText(text, key);
    }
}

namespace Medulla.User
{
    /// <summary>The host's user namespace; the plug-in imports it but calls nothing in it.</summary>
    public static class UserNamespace
    {
    }
}

namespace Medulla.Types
{
    /// <summary>Base of every object the host loads; the host sets Name and reads TimeoutThreshold.</summary>
    public class IOObject
    {
        public string Name { get; set; }

        /// <summary>Milliseconds without data before a watch alerts.</summary>
        public int TimeoutThreshold { get; set; } = 3000;

        public virtual void OpenUI(Terminal terminal)
        {
        }

        public virtual void CloseUI()
        {
        }

        public virtual void SwitchTerminal(Terminal newTerminal)
        {
        }
    }

    /// <summary>Member shown as a live value.</summary>
    public class IOObjectMonitor : Attribute
    {
        public string desc { get; set; }
    }

    /// <summary>Method served over the host's web server, as data or as a page.</summary>
    public class IOObjectWebUtility : Attribute
    {
        public enum WebType { API, WebPage }

        public WebType type { get; set; }
    }

    /// <summary>Method offered as a command.</summary>
    public class IOObjectUtilityAttribute : Attribute
    {
    }

    /// <summary>Boolean member the host polls; a value other than watchVal raises the alert.</summary>
    public class IOObjectWatch : Attribute
    {
        public string jsAlertTemplate { get; set; }
        public bool watchVal { get; set; }
        public bool holdIfAlert { get; set; }
    }

    /// <summary>
    /// Shared memory object other processes read by name. The stand-in maps a file of the given size
    /// in the temp folder and writes each post as a 4-byte length and the bytes.
    /// </summary>
    public class DObject
    {
        private readonly MemoryMappedViewAccessor view;
        private readonly long size;

        public DObject(string name, long size)
        {
            this.size = size;
            var path = Path.Combine(Path.GetTempPath(), "DObject-" + (name ?? "unnamed"));
            var file = MemoryMappedFile.CreateFromFile(path, FileMode.OpenOrCreate, null, size);
            view = file.CreateViewAccessor();
        }

        public void Post(byte[] bytes, bool signalChange)
        {
            if (bytes.Length + 4 > size) throw new ArgumentException("Post larger than the shared memory object");
            lock (view)
            {
                view.Write(0, bytes.Length);
                view.WriteArray(4, bytes, 0, bytes.Length);
            }
        }
    }
}
