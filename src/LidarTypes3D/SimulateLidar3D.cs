/*
 * Replays recorded 3D scans from a folder, one file per scan, in order of last write time. The
 * panel's buttons adjust the frame index and call OpenLidar. A background thread also calls
 * OpenLidar every sleepTime milliseconds while auto is set. OpenLidar loads the file at index
 * frame into cachedLidar, sets scanC from the file name or by counting up, advances frame and
 * publishes through Output.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CycleGUI;
using Medulla.Types;

namespace LidarController.LidarTypes3D
{
    class SimulateLidar3D : Lidar3DIOObject
    {
        /// <summary>
        /// Null until "init" selects a folder; while it is null or empty, OpenLidar does nothing.
        /// </summary>
        private string[] fnlist;
        [IOObjectMonitor]
        public string fname = "?";
        [IOObjectMonitor]
        public bool auto = false;

        [System.ComponentModel.Category("Lidar Replay")]
        [System.ComponentModel.Description("Interval between scans")]
        public int sleepTime { get; set; } = 40;
        [System.ComponentModel.Category("Lidar Replay")]
        [System.ComponentModel.Description("Cycle replay")]
        bool cycle = true;
        public SimulateLidar3D()
        {
            // Polls auto instead of blocking, so ticking "Auto play" takes effect within one
            // sleepTime.
            new Thread(() =>
            {
                while (true)
                {
                    if (auto) OpenLidar();
                    Thread.Sleep(sleepTime);
                }
            }) { IsBackground = true }.Start();
        }
        Panel panel = null;
        
        public override void OpenUI(Terminal terminal)
        {
            base.OpenUI(terminal);
            panel = GUI.PromptPanel(pb =>
            {
                pb.Panel.ShowTitle("Lidar3D Simulator - " + Name).SetDefaultDocking(Panel.Docking.Bottom, false);
                // op is the index of the pressed button: 0 init, 1 next, 2 again, 3 prev, 4 reset.
                if (pb.ButtonGroup("", new[] { "init", "next", "again", "prev","reset" }, out int op))
                {
                    if (op == 0)
                    {
                        if (pb.SelectFolder("Select the folder containing lidar2d data.", out string path))
                        {
                            // Sorts the files by last write time, so the files' modification times
                            // set the playback order.
                            fnlist = Directory.GetFiles(path).Select(fn => new { fn, d = File.GetLastWriteTime(fn) }).OrderBy(p => p.d).Select(p => p.fn).ToArray();
                            OpenLidar();
                        }
                    }
                    else if (op == 1) OpenLidar();
                    else if(op == 2)
                    {
                        // OpenLidar increments frame after loading, so stepping back one first
                        // reloads the file just shown.
                        frame--;
                        OpenLidar();
                    }
                    else if (op == 3)
                    {
                        // Stepping back two lands on the file before the one just shown.
                        frame-=2;
                        OpenLidar();
                    }
                    else if(op == 4)
                    {
                        // Only resets the index; the first file appears on the next load.
                        frame = 0;
                    }
                }
                pb.CheckBox("Auto play", ref auto);


            }, terminal);
        }

        public override void SwitchTerminal(Terminal newTerminal)
        {
            panel?.SwitchTerminal(newTerminal);
        }
        public override void CloseUI()
        {
            base.CloseUI();
            panel.Exit();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void OpenLidar()
        {
            if (fnlist == null || fnlist.Length == 0) return;
            // Past the last file, or before the first, replay wraps to index 0 when cycle is set;
            // otherwise nothing is loaded.
            if (fnlist.Length <= frame || frame < 0)
            {
                if (!cycle) return;
                frame = 0;
            }
            fname = fnlist[frame];
            if(fname.EndsWith(".lidarzip"))
                cachedLidar = LidarOutput3D.deserialize(Unzip(File.ReadAllBytes(fname))).points;
            else
            cachedLidar = File.ReadAllLines(fname).Select(s =>
            {
                var seg = s.Split(',');
                 var lo = new LidarPoint3D{ 
                    d = float.Parse(seg[0]),
                    azimuth = float.Parse(seg[1]), altitude = float.Parse(seg[2])}  ;
                // A non-numeric fourth field leaves intensity at 0.
                float.TryParse(seg[3], out lo.intensity);
                return lo;
            }).ToArray();

            // Reads the scan number from names like "Lidar-(57)" (giving 57) or "Lidar-42" (giving
            // 42). For the dash form, the text after the first '-' must parse as an integer, or
            // scanC stays unchanged.
            if (fname.Contains("Lidar-"))
            {
                string name = Path.GetFileNameWithoutExtension(fname);
                if (name.Contains("("))
                {
                    int start = name.IndexOf('(') + 1;
                    int end = name.IndexOf(')');
                
                
                    if (end > start)
                    {
                        string frameN = name.Substring(start, end - start);
                        if (int.TryParse(frameN, out int r))
                        {
                            scanC = r;
                        }
                    }
                }
                else
                {
                    int start = name.IndexOf('-') + 1;
                    if (start > 0)
                    {
                        string frameN = name.Substring(start);
                        if (int.TryParse(frameN, out int r))
                        {
                            scanC = r;
                        }
                    }
                }
                }
            else
            {
                // Files without "Lidar-" in the path just count scans upward.
                scanC++;
            }

            frame++;

            Output();
        }
    }
}
