/*
 * Four Lidar2DIOObject subclasses that each fill cachedLidar with a 2D point cloud and call
 * output() once a frame is complete. Three of them read UDP datagrams in different byte layouts on
 * background loops or threads, and the fourth replays text files from a folder, driven by a GUI
 * panel or an auto-play thread. Each converts raw distance, angle and intensity values into
 * LidarPoint2D and applies the shared settings (angleStart/angleEnd, mirror, angleBias,
 * ReflexRange) where its code uses them. Each also advances frame and scanC so consumers can tell
 * frames apart. The receive loops log when nothing arrives within a second and keep waiting rather
 * than stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Medulla;
using Medulla.Types;
using FundamentalLib.Utilities;

namespace LidarController.LidarTypes
{
    class sdkeli: Lidar2DIOObject
    {
        /// <summary>
        /// Remote port that the start command is sent to; received data comes back on the local
        /// port bound in Loop.
        /// </summary>
        const int port = 2112;
        /// <summary>
        /// Samples per scan over 270 degrees, split into a 541-sample first partition and a
        /// 270-sample second partition (541 + 270 = 811).
        /// </summary>
        const int sampleN = 811;
        public sdkeli(string IP){
            //for reconnecting if exception happened;
            Action restart = null;
            // When a Loop task ends, whether it completed or faulted, the continuation waits 1 s,
            // logs and calls restart again, which starts a fresh Loop. Because Loop disposes its
            // socket through `using`, the next Loop can bind the same local port again.
            restart=()=>Loop(IP).ContinueWith(p=>{System.Threading.Thread.Sleep(1000);Console.WriteLine("Restart loop of sdkeli-"+Name);restart();});
            restart();
        }
        /// <summary>
        /// Inclusive bounds, tested against th after mirror and angleBias have been applied.
        /// </summary>
        bool inMask(LidarPoint2D p)=>p.th>=angleStart&&p.th<=angleEnd;
        private async Task Loop(string IP){
            // Binds local port 25555 for the lifetime of one Loop call.
            using var client=new System.Net.Sockets.UdpClient(25555);
            Console.WriteLine($"issue send command to {IP}:{port}");
            // Sent once per Loop start; if it is lost, only the "Not receiving" log shows it.
            client.Send(new byte[]{0xfa,0x5a,0xa5,0xaa,0x00,0x02,0x01,0x01},8,IP,port);

            int parts=0;
            LidarPoint2D[] ps=new LidarPoint2D[sampleN];
            for(;;){
                var receive=client.ReceiveAsync();
                var delay=new CancellationTokenSource();
                // The same pending receive is awaited again after each silent second, so no
                // datagram is dropped while logging. Cancelling the token afterwards stops the
                // leftover Task.Delay.
                while(await Task.WhenAny(receive,Task.Delay(1000,delay.Token))!=receive){
                    Console.WriteLine("[sdkeli Lidar] Not receiving");
                }
                delay.Cancel();
                var pck=await receive;
                var bs=pck.Buffer;
                // Scan counter, read big-endian from bytes 8-9. A new value discards the partial
                // frame and pre-fills angles as j/811*270-135, e.g. j=0 gives -135, j=405 gives
                // about -0.17 and j=810 gives about 134.67.
                var thisC=(bs[8]<<8)+bs[9];
                if(scanC!=thisC){
                    parts=0;
                    ps=new LidarPoint2D[sampleN];
                    for(int j=0;j<sampleN;j++){
                        ps[j]=new LidarPoint2D();
                        ps[j].th=j/ (float)sampleN*270-135;
                    }
                    scanC=thisC;
                }
                // Byte 11 selects the partition, and the payload starts at byte 12 as big-endian
                // 16-bit values. 0 and 1 hold distances for samples 0-540 and 541-810, and 2 and 3
                // hold intensities for the same ranges.
                byte fid=bs[11];
                int s=12;
                if(fid==0){
                    for(int j=0;j<541;j++)ps[j].d =(bs[s+j*2]<<8)+bs[s+j*2+1];

                }else if(fid==1){
                    for(int j=0;j<270;j++)ps[j+541].d=(bs[s+j*2]<<8)+bs[s+j*2+1];
                }else if(fid==2){
                    for(int j=0;j<541;j++)ps[j].intensity=(bs[s+j*2]<<8)+bs[s+j*2+1];
                }else if(fid==3){
                    for(int j=0;j<270;j++)ps[j+541].intensity=(bs[s+j*2]<<8)+bs[s+j*2+1];
                }
                ///must get 4 partitioned info then construct a lidar cloud
                parts++;
                // parts counts datagrams since the counter changed, not distinct partition ids, so
                // any four datagrams with the same counter complete the frame. Further datagrams
                // with that counter push parts past 4 and produce no second output.
                if(parts==4){
                    maxIntensity=0;
                    for(int j=0;j<sampleN;j++){
                        // Distances above 30000 are zeroed. maxIntensity keeps the raw maximum,
                        // taken before division by ReflexRange.
                        if(ps[j].d>30000)ps[j].d=0;
                        if(ps[j].intensity>maxIntensity)maxIntensity=ps[j].intensity;
                        ps[j].intensity /=ReflexRange;
                        // Mirror negates first and bias is added after, e.g. th=-135 with mirror
                        // and angleBias=10 becomes 145.
                        ps[j].th=(mirror?-1:1)* ps[j].th+angleBias;
                    
                
                        scanC=thisC;
                        tick =DateTime.Now.Ticks;
                    }
                    frame++;
                    // Only points inside the angle mask are published.
                    cachedLidar=ps.Where(inMask).ToArray();
                    this.output();
                }
            }
        }
    }
    class sicknano:Lidar2DIOObject{

        public void Start(int port){
            new Thread(async ()=>{
            var client=new System.Net.Sockets.UdpClient(port);
            byte[] nowBytes=null;
            byte[] nextBytes=null;
            for(;;){
                try{
                    var receive=client.ReceiveAsync();
                    var delay=new CancellationTokenSource();
                    while(await Task.WhenAny(receive,Task.Delay(1000,delay.Token))!=receive){
                        Console.WriteLine("[Sicknano Lidar] Not receiving");
                    }
                    delay.Cancel();
                    var pck=await receive;
                    var buffer=pck.Buffer;
                    // 24-byte fragment header read with BitConverter in host byte order: total
                    // message length at 8, message id at 12, and this fragment's offset at 16.
                    totalLen=BitConverter.ToInt32(buffer,8);
                    id =BitConverter.ToInt32(buffer,12);
                    fragOffset =BitConverter.ToInt32(buffer,16);
                    var payloadLen=buffer.Length-24;
                    // Rejects fragments that would not fit in the message, e.g. totalLen=1000 with
                    // a 400-byte payload at offset 700 (700 > 600).
                    if(totalLen<0||fragOffset<0||payloadLen<0||fragOffset>totalLen-payloadLen){
                        Console.WriteLine("[Sicknano Lidar] Fragment out of range, skip...");
                        continue;
                    }
                    // Two messages are reassembled at once: nowBytes for lastId and nextBytes for
                    // nowId. Only a datagram with a third id hands nowBytes to Process and shifts
                    // both slots. That leaves late fragments of the older message one id of slack.
                    if(id ==lastId){
                        buffer.Skip(24).ToArray().CopyTo(nowBytes,fragOffset);
                    }else if(id ==nowId){
                        buffer.Skip(24).ToArray().CopyTo(nextBytes,fragOffset);
                    }else{
                        if(nowBytes!=null)Process(nowBytes);
                        nowBytes=nextBytes;
                        lastId =nowId;
                        nowId =id ;
                        nextBytes=new byte[totalLen];
                        buffer.Skip(24).ToArray().CopyTo(nextBytes,fragOffset);
                    }
                }catch(Exception e){
                    // Any failure, for example a bad offset in CopyTo, is logged and the loop goes
                    // on with the next datagram.
                    Console.WriteLine("Exception in sick nano:"+ExceptionExtension.FormatEx(e));
                }
            }
            }).Start();
        }
        /// <summary>
        /// Points of the scan currently being assembled; they are published when Process sees a
        /// different scan counter.
        /// </summary>
        List<LidarPoint2D> tmpCloud=new List<LidarPoint2D>();
        [IOObjectMonitor]
        public int id=0;
        [IOObjectMonitor]
        public int nowId=0;
        [IOObjectMonitor]
        public int lastId=0;
        [IOObjectMonitor]
        public int totalLen=0;
        [IOObjectMonitor]
        public int fragOffset=0;

        public sicknano(int port){
            Start(port);
        }
        public sicknano(){
            Start(6060);
        }
        
        void Process(byte[] pck){
            // Scan counter at offset 20 of the reassembled message. Zero marks a message to
            // ignore.
            var thisScanC=BitConverter.ToInt32(pck,20);
            if(thisScanC==0)
            {
                Console.WriteLine($"This scan c={thisScanC}, skip...");
                return;
            }
            ///if new 
            if(scanC!=thisScanC){
                scanC=thisScanC;
                cachedLidar=tmpCloud.ToArray();
                tmpCloud=new List<LidarPoint2D>();
                frame++;
                if(cachedLidar.Length!=0)
                this.output();
            }
            var offsetconf=BitConverter.ToInt16(pck,36);
            var lenconf=BitConverter.ToInt16(pck,38);
            if(offsetconf==0&&lenconf==0){
                Console.WriteLine("This scan offsetconf and lenconf=0");
                return ;
            }
            // Angles are fixed-point with 22 fractional bits, so a raw value of 4194304 (1<<22)
            // becomes 1.0.
            var startAngle=BitConverter.ToInt32(pck,offsetconf+8)/(double)(1<<22);
            var stepAngle=BitConverter.ToInt32(pck,offsetconf+12)/(double)(1<<22);

            var offsetmmt=BitConverter.ToInt16(pck,40);
            var lenmmt=BitConverter.ToInt16(pck,42);
            // The measurement block starts with an int32 count, followed by 4-byte records: an
            // int16 distance at +0 and a reflectivity byte at +2.
            var measurenum=BitConverter.ToInt32(pck,offsetmmt);
            
            if(offsetmmt==0&&lenmmt==0){
                Console.WriteLine("This scan offsetmmt and lenmmt=0");
                return ;
            }
            // The count must fit in the bytes after the block header, e.g. a 1000-byte message
            // with offsetmmt=200 allows at most (1000-200-4)/4 = 199 records.
            if(offsetmmt<0||measurenum<0||measurenum>(pck.Length-offsetmmt-4)/4){
                Console.WriteLine($"This scan measurenum={measurenum} out of range, skip...");
                return ;
            }
            
            double maxR=0;
            int m=0;
            for(int i=0;i<measurenum;i++){
                int dis=BitConverter.ToInt16(pck,(int)(offsetmmt+4+4*i));
                byte reflex=pck[offsetmmt+4+4*i+2];
                if(reflex<0)reflex=0;
                // Unlike the other receivers, no angleBias or angle mask is applied here.
                double th=startAngle+stepAngle*i;

                tmpCloud.Add(new LidarPoint2D(){th=(float)(mirror?-th:th),d=dis,intensity=reflex/ReflexRange});
                // Distances under 10 count as infinite, so their reflex/dis ratio becomes
                // negligible in maxReflex.
                if(dis<10)dis=int.MaxValue;
                maxR=Math.Max(maxR,reflex/(double)dis);
                m=Math.Max(m,(int)reflex);

            }
            maxReflex=maxR;
            // maxReflex is the largest reflectivity-to-distance ratio, and maxIntensity is the
            // largest raw reflectivity byte.
            maxIntensity=m;
            
        }
        

    }
    class Siminics:Lidar2DIOObject
    {
        public Siminics()
        {
            string IP = "10.10.10.101";
            Start(IP);
        }
        public DateTime pdate;
        public float angleInterval = 0.24f;
        /// <summary>
        /// Accepts "ip" or "ip:port"; without a port, Start uses 2368.
        /// </summary>
        public Siminics(string IPString)
        {
            var c = IPString.Split(':');
            if (c.Length == 2)
                Start(c[0], int.Parse(c[1]));
            else
                Start(c[0]);
        }
 
        /** 雷达样本角度间隔,使雷达点之间形成的最大距离不大于视线长度 */
        public void setInterval(float angle)
        {
            angleInterval = angle;
        }
        public void Start(string IP, int remotePort = 2368)
        {
            var lastPos = 999999d;
            float peakIntensity = 9999;
            var sw = new Stopwatch();
            sw.Start();
            
            var addr = System.Net.IPAddress.Parse(IP);
            new Thread(() =>
            {
                // remotePort is the local port this UdpClient binds to.
                var client = new System.Net.Sockets.UdpClient(remotePort);
                List<LidarPoint2D> cloud = new List<LidarPoint2D>();
                var start =sw.ElapsedMilliseconds;
                peakIntensity=0;
                var lastRecv=DateTime.MinValue;
                AsyncCallback onReceive = null;
                onReceive = ar => {
                    try
                    {
                        var ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                        byte[] buffer = client.EndReceive(ar, ref ep);
                        lastRecv = DateTime.Now;
                        uint id = buffer[120] | (uint)buffer[121] << 8 | (uint)buffer[122] << 16 | (uint)buffer[123] << 24;
                        // Twelve 10-byte blocks, each holding a yaw in hundredths of a degree at
                        // +2 and two returns of (uint16 distance ×2, intensity byte). The second
                        // return is placed angleInterval after the first, e.g. raw yaw 9000 gives
                        // 90.00 and 90.24.
                        for (int i = 0; i < 12; i++)
                        {
                            float distance = ((ushort)(buffer[i * 10 + 4] | buffer[i * 10 + 5] << 8)) * 2;
                            float intensity = buffer[i * 10 + 6];
                            if (intensity > peakIntensity) peakIntensity = intensity;
                            float yaw = ((ushort)(buffer[i * 10 + 2] | buffer[i * 10 + 3] << 8))/100f;
                            // The mask is tested on the raw yaw, before mirror and angleBias.
                            if(yaw>=angleStart && yaw<=angleEnd)
                            cloud.Add(new LidarPoint2D() { 
                                th=(mirror?-yaw:yaw)+angleBias,
                                d=distance,intensity=intensity/ReflexRange});

                            distance = ((ushort)(buffer[i * 10 + 7] | buffer[i * 10 + 8] << 8)) * 2;
                            intensity = buffer[i * 10 + 9];
                            if (intensity > peakIntensity) peakIntensity = intensity;
                            yaw = yaw+angleInterval;
                            if(yaw>=angleStart && yaw<=angleEnd)
                            cloud.Add(new LidarPoint2D()
                            {
                                th = (mirror ? -yaw : yaw) + angleBias,
                                d = distance,
                                intensity = intensity / ReflexRange
                            });



                            // A yaw lower than the previous one marks a completed revolution, e.g.
                            // 359.90 followed by 0.10. lastPos starts at 999999, so the first
                            // block also closes a frame.
                            if (yaw<lastPos)
                            {
                                frame++;scanC++;
                                var curTick = sw.ElapsedMilliseconds-start ;
                                cachedLidar = cloud.ToArray();
                                // interval tracks the longest frame period seen and resets to the
                                // current period at least once a minute. For example, interval=100
                                // and curTick=250 logs the lag and sets interval to 250.
                                if (pdate.AddMinutes(1) < DateTime.Now||curTick>interval)
                                {
                                    if (curTick > interval*2)
                                    Console.WriteLine($"{DateTime.Now} get lidar frame lagged 2x time, interval:{curTick}ms");

                                    pdate = DateTime.Now;
                                    interval = curTick;
                                }
                                start = sw.ElapsedMilliseconds;
                                maxIntensity =peakIntensity ;peakIntensity =0;
                                output();
                                if (capturing)
                                    File.WriteAllLines($"{fname}/Lidar-{frame}.lidar",cachedLidar.Select(d=>$"{d.d},{d.th},{d.intensity}"));
                                cloud.Clear();
                                
                            }
                            lastPos = yaw;
                            
                            
                        }

                        // Receive is re-armed after every datagram and also in the catch, so a
                        // short or malformed packet does not stop reception.
                        client.BeginReceive(onReceive,null);
                    }
                    catch
                    {
                        Console.WriteLine("[Siminics Lidar] Socket error....");
                        client.BeginReceive(onReceive,null);
                    }
                };
                client.BeginReceive(onReceive,null);
                // Watchdog: only logs when no datagram has arrived in the last second.
                while (true)
                {
                    Thread.Sleep(1000);
                    if (lastRecv.AddSeconds(1) < DateTime.Now)
                    {
                        try
                        {
                            Console.WriteLine("[Siminics Lidar] " + Name + " Not receiving in 1s");
                        }
                        catch
                        {
                            Console.WriteLine("[Siminics Lidar] Not receiving in 1s, ping failed");
                        }
                    }
                }

            }).Start();
        }
    }
    class SimulateLidar2D : Lidar2DIOObject
    {
        string[] fnlist;
        /// <summary>
        /// the name of curr frame
        /// </summary>
        [IOObjectMonitor]
        public string fname="?";
        [IOObjectMonitor]
        public bool auto=false;
        public SimulateLidar2D()
        {
            // When auto is set, advances one file every 40 ms, about 25 frames per second.
            new Thread(() => { 
                while (true)
                {
                    if (auto) openLidar();
                    Thread.Sleep(40);
                }
            }) { IsBackground = true }.Start();
        }

        
        CycleGUI.Panel control;
        public override void OpenUI(CycleGUI.Terminal terminal)
        {
            base.OpenUI(terminal);
            control=CycleGUI.GUI.PromptPanel(pb =>
            {
                pb.Panel.ShowTitle("Lidar2D Simulator - " + Name).SetDefaultDocking(CycleGUI.Panel.Docking.Bottom, false);

                if (pb.ButtonGroup("", new string[] { "init", "next", "again", "prev", "reset" }, out var co, false)) {
                    if (co == 0)
                    {
                        if (pb.SelectFolder("Select the folder containing lidar2d data.", out var d))
                        {
                            // Files are ordered by last write time, so a folder captured frame by
                            // frame replays in capture order.
                            var fs = Directory.GetFiles(d).Select(fn => new { fn, d = File.GetLastWriteTime(fn) }).OrderBy(p => p.d);
                            fnlist = fs.Select(p => p.fn).ToArray();
                            openLidar();
                        }

                    }
                    else if (co == 1)
                    {
                        openLidar();
                    }
                    else if (co == 2)
                    {
                        // openLidar increments frame first, so -1 reloads the same file and -2
                        // steps back one.
                        frame--; openLidar();
                    }
                    else if (co == 3)
                    {
                        frame-=2; openLidar();
                    }
                    else if (co == 4)
                    {
                        // Only resets the index; nothing is loaded until the next openLidar.
                        frame = 0;
                    }
                }

                pb.CheckBox("Auto play", ref auto);


            },terminal);
        }
        public override void SwitchTerminal(CycleGUI.Terminal newTerminal)
        {
            // control is null until OpenUI has run.
            control?.SwitchTerminal(newTerminal);
        }
        public override void CloseUI()
        {
            base.CloseUI();
            control.Exit();
        }
        /// <summary>
        /// Synchronized locks on this instance, so GUI clicks and the auto-play thread cannot
        /// interleave frame updates.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void openLidar()
        {
            if (fnlist == null) return;
            frame++;
            // Out-of-range indices, including negatives from "prev" at the start, wrap to the
            // first file.
            if (fnlist.Length <= frame || frame < 0) frame = 0;
            fname = fnlist[frame];
            cachedLidar = File.ReadAllLines(fnlist[frame]).Select(s =>
            {
                try
                {
                    // Lines over 100 characters and lines whose angle fails to parse become
                    // default points, which the range filter below then checks like any other
                    // point.
                    if (s.Length > 100) return new LidarPoint2D();
                    
                    var vs = s.Split(',');
                    var tt = new LidarPoint2D() { th = float.Parse(vs[1]) };
                    float.TryParse(vs[0], out tt.d);
                    float.TryParse(vs[2], out tt.intensity);
                    return tt;
                }
                catch
                {
                    return new LidarPoint2D();
                }

            }).Where(p => angleStart <= p.th &&
            p.th <= angleEnd && minDist <= p.d &&
            p.d <= maxDist).ToArray();

            // Bumps scanC on every load, including a reload of the same file, so each load counts
            // as a new scan.
            scanC ++;
            output();
        }

    }
}
