/*
 * Publishes each 2D scan held in cachedLidar: output() serializes the points with the scan counter
 * scanC and posts them to a shared-memory object named after the device. It raises toasts when the
 * counter jumps, when more than 300 ms passed since the previous output, or when a scan has 20
 * points or fewer. After posting, it wakes threads waiting on this object, writes the points to
 * text files while capturing, and redraws the viewer while the UI is open. Callers fill
 * cachedLidar and scanC before calling output(). The checker watch reports the device once the
 * last posted scan is older than TimeoutThreshold.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CycleGUI;
using CycleGUI.API;
using FundamentalLib;
using LidarController.LidarTypes;
using Medulla;
using Medulla.Types;
using Newtonsoft.Json;

namespace LidarController
{
    public class Lidar2DIOObject : IOObject
    {
        [Category("Lidar Capture")]
        [Description("saving folder")]
        public string fname { get; set; }
        /// <summary>
        /// Latest scan, read by output, draw and getPoints; output reads its Length directly, so it
        /// must be set before the first output call.
        /// </summary>
        public LidarPoint2D[] cachedLidar = null;
        [IOObjectMonitor]
        public double maxReflex = 0;
        [IOObjectMonitor]
        public double maxIntensity = 0;
        [Category("Lidar Data")]
        [Description("angle start from?")]
        public int angleStart { get; set; } = -360;
        [Category("Lidar Data")]
        [Description("")]
        public int angleEnd { get; set; } = 360;
        [Category("Lidar Data")]
        [Description("")]
        public float angleBias { get; set; } = 0;
        [Category("Lidar Data")]
        [Description("")]
        public float maxDist { get; set; } = 50000;
        [Category("Lidar Data")]
        [Description("")]
        public float minDist { get; set; } = 0;
        [Category("Lidar Data")]
        [Description("")]
        public float ReflexRange { get; set; } = 10000;

        [IOObjectMonitor]
        public long frame = 0;
        [IOObjectMonitor]
        public long tick = 0;
        [IOObjectMonitor]
        public int scanC = 0;
        [IOObjectMonitor]
        public int pointsN = 0;
        [IOObjectMonitor]
        public bool capturing = false;
        [IOObjectMonitor(desc = "连接次数")]
        public int ConnectTimes = 0;
        DObject so = null;
        public bool mirror = false;
        [IOObjectMonitor]
        public double interval = 0;
        [IOObjectMonitor]
        public double outputTime = 0;
        [IOObjectWebUtility(type = IOObjectWebUtility.WebType.API)]
        public string getPoints()
        { return JsonConvert.SerializeObject(cachedLidar); }

        [IOObjectWebUtility(type = IOObjectWebUtility.WebType.WebPage)]
        public byte[] viewPC()
        {
            var a = Assembly.GetExecutingAssembly();
            MemoryStream output = new MemoryStream();
            a.GetManifestResourceStream("LidarController.res.viewPC2D.html").CopyTo(output);
            return output.ToArray();
        }
        [IOObjectUtilityAttribute]
        public void start_capture()
        { capturing = true; }
        [IOObjectUtilityAttribute]
        public void stop_capture()
        { capturing = false; }
        /// <summary>
        /// A value of -1 means no scan has been posted yet, so the first output skips the jump
        /// check.
        /// </summary>
        private int lastScanC = -1;
        /// <summary>
        /// Time of the last posted scan; interval and checker both measure from it, and it starts
        /// at construction time.
        /// </summary>
        private DateTime dt = DateTime.Now;

        public void setReflexRange(float rng) { ReflexRange = rng; }
        public void setMaskDist(float minD, float maxD) { minDist = minD; maxDist = maxD; }
        public void setMask(int start, int end) { angleStart = start; angleEnd = end; }
        public void setBias(float bias) { angleBias = bias; }
        public void setMirror(bool m) { mirror = m; }

        [IOObjectWatch(jsAlertTemplate = "${io}雷达超过{TimeoutThreshold}ms无数据", watchVal = true, holdIfAlert = true)]
        public bool checker => (DateTime.Now - dt).TotalMilliseconds < TimeoutThreshold;
        public void output()
        {
            var t = DateTime.Now;
            // Created on the first output call and reused for every later post.
            if (so == null) so = new DObject(Name, 1 << 20);
            if (cachedLidar.Length > 20)
            {
                interval = (DateTime.Now - dt).TotalMilliseconds;
                pointsN = cachedLidar.Length;
                var o = new LidarOutput() { points = cachedLidar, tick = scanC };
                var b = LidarOutput.serialize(o);
                // A scan counts as consecutive when scanC is lastScanC + 1, either directly or
                // after wrapping to short: with lastScanC 32767 and scanC -32768, (short)32768
                // equals -32768, so no toast is raised.
                if (lastScanC != -1 && (lastScanC + 1) != scanC && (short)(lastScanC + 1) != scanC)
                {
                    Hedingben.ToastText(string.Format("Lidar {0} has skipped scan {1}->{2}", Name, lastScanC, scanC), Name + "-ScanSkipped");
                }
                lastScanC = scanC;
                // Simulated devices are excluded from the silent-period warning.
                if (dt != DateTime.MinValue && interval > 300 && !(this is SimulateLidar2D))
                    Hedingben.ToastText(string.Format("Lidar {0} doesn't produce data for {1:0.0}ms", Name, interval), Name + "-longP");
                dt = DateTime.Now;
                so.Post(b, false);

                // Monitor.PulseAll must run while holding the lock on this object; it wakes every
                // thread blocked in Monitor.Wait(this) so it can read the new scan.
                lock (this)
                {
                    Monitor.PulseAll(this);
                }
                if (capturing)
                    File.WriteAllLines(string.Format("{0}/Lidar-{1:D6}.lidar", fname, frame), cachedLidar.Select(d => string.Format("{0},{1},{2}", d.d, d.th, d.intensity)));

                if (displaying)
                    draw();
            }
            else
                Hedingben.ToastText(string.Format("[Lidar] {0} have only {1} points?", Name, cachedLidar.Length), Name + "-ScanSkipped");
            outputTime = (DateTime.Now - t).TotalMilliseconds;
        }

        //CycleGUI Display Related
        LidarPoint2D[] drawn = null;
        bool displaying = false;
        private void draw()
        {
            if (cachedLidar == null || cachedLidar.Length == 0) return;
            drawn = cachedLidar;
            Painter p = Painter.GetPainter(Name ?? "");
            p.Clear();
            for (int i = 0; i < drawn.Length; i++)
            {
                // Intensity is clamped to the range 0 to 1, and the green and blue channels fall
                // as it rises: 0 draws white (255,255,255) and 1 draws red (255,0,0).
                var inte = Math.Max(0, Math.Min(1, drawn[i].intensity));
                var color = (byte)(255 - inte * 255);
                // th is in degrees; for th = 90 and d = 2000, x is about 0 and y is 2000, and
                // dividing by 1000 places the dot at (0, 2, 0).
                var x = (float)Math.Cos(drawn[i].th / 180 * Math.PI) * drawn[i].d;
                var y = (float)Math.Sin(drawn[i].th / 180 * Math.PI) * drawn[i].d;
                p.DrawDot(System.Drawing.Color.FromArgb(255, 255, color, color), new System.Numerics.Vector3(x, y, 0) / 1000, 1);
            }
        }
        public override void OpenUI(Terminal terminal)
        {
            // Drawing before setting displaying shows the current scan at once; after that, each
            // output redraws the view.
            draw(); displaying = true;
        }
        public override void CloseUI()
        {
            // Clearing the painter with the same name removes the dots that draw placed.
            Painter.GetPainter(Name ?? "").Clear();
            displaying = false;
        }

    }
}
