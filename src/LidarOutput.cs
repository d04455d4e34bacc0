/*
 * Defines the point records that lidar drivers publish and converts whole scans to and from byte
 * arrays. LidarOutput uses BinaryWriter and BinaryReader in a fixed order: a point count (or -1
 * for a null array), one size-prefixed record per point, then the tick. The reader consumes the
 * fields in exactly that order. LidarOutput3D instead uses an 8-byte header of tick and count,
 * followed by the raw memory of the point structs, copied with pointers in both directions.
 * BinaryWriter writes little-endian, while the 3D format follows the machine's byte order.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
namespace LidarController
{
    /** Raw lidar output in polar coordinate */
    public class LidarPoint2D
    {
        /** Angle in degree*/
        public float th;
        /** distance, in millimeter (mm) */
        public float d;
        /** Intesnsity, 0 to 255 */
        public float intensity;
    }

    /** 2D Lidar output */
    public class LidarOutput
    {
        /// <summary>
        /// Entries may be null; a null entry is written as a zero size prefix and reads back as
        /// null.
        /// </summary>
        public LidarPoint2D[] points;
        public int tick;
        #region Serializer
        public static void funLidarOutput(LidarOutput obj, BinaryWriter bw)
        {
            if (obj.points is null)
                bw.Write(-1);
            else
            {
                bw.Write(obj.points.Length);
                for (var i = 0; i < obj.points.Length; i++)
                {
                    if (obj.points[i] is null)
                        bw.Write(0);
                    else
                    {
                        // The prefix is first written as 0 and patched once the point is written.
                        // Example: a placeholder at position 4 fills bytes 4 to 7 and the three
                        // floats fill 8 to 19, so size = 20 - 4 = 16. That value is written back
                        // at 4, and the writer then moves to 20.
                        var ss = (int)bw.BaseStream.Position;
                        bw.Write(0);
                        funLidarPoint2D(obj.points[i], bw);
                        var size = (int)bw.BaseStream.Position - ss;
                        bw.Seek(ss, SeekOrigin.Begin);
                        bw.Write(size);
                        bw.Seek(ss + size, SeekOrigin.Begin);
                    }
                }
            }

            // The tick comes after the points, so a reader must consume every point before it can
            // reach the tick.
            bw.Write(obj.tick);
        }
        public static void funLidarPoint2D(LidarPoint2D obj, BinaryWriter bw)
        {
            bw.Write(obj.th);
            bw.Write(obj.d);
            bw.Write(obj.intensity);
        }

        public static byte[] serialize(LidarOutput obj)
        {
            // The stream wraps this fixed 1 MiB array and cannot grow, so a scan needing more
            // bytes makes the writer throw. Only the written prefix is returned.
            var buf = new byte[1048576];
            using (Stream stream = new MemoryStream(buf))
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    funLidarOutput(obj, bw);
                    return buf.Take((int)stream.Position).ToArray();
                }
            }
        }
        private static LidarPoint2D funLidarPoint2D(BinaryReader br)
        {
            var obj = new LidarPoint2D();
            obj.th = br.ReadSingle();
            obj.d = br.ReadSingle();
            obj.intensity = br.ReadSingle();
            return obj;
        }
        private static LidarOutput funLidarOutput(BinaryReader br)
        {
            var obj = new LidarOutput();
            var length = br.ReadInt32();
            // Rejects a count below -1, or one larger than the remaining bytes divided by four,
            // before the array is allocated.
            if (length < -1 || length > (br.BaseStream.Length - br.BaseStream.Position) / sizeof(int))
                throw new InvalidDataException("Point count does not match buffer length");
            if (length != -1)
            {
                obj.points = new LidarPoint2D[length];
                for (var i = 0; i < length; i++)
                {
                    // The size prefix only marks presence: zero means a null point, and any other
                    // value means twelve bytes of floats follow.
                    var s = br.ReadInt32();
                    if (s != 0)
                        obj.points[i] = funLidarPoint2D(br);
                }
            }

            obj.tick = br.ReadInt32();
            return obj;

        }

        public static LidarOutput deserialize(byte[] buf)
        {
            using (Stream stream = new MemoryStream(buf))
            {
                using (BinaryReader br = new BinaryReader(stream))
                {
                    return funLidarOutput(br);
                }
            }
        }
        #endregion
    }

    /** 3D Lidar Output, in cartesian */
    public class LidarOutput3D
    {
        public LidarPoint3D[] points;
        public int tick;


        /** Deserialize LidarOutput3D from byte array */
        public static unsafe LidarOutput3D deserialize(byte[] bytes)
        {
            var res = new LidarOutput3D();
            // The header holds the tick at offset 0 and the count at offset 4; points start at
            // offset 8.
            res.tick = BitConverter.ToInt32(bytes, 0);
            var count = BitConverter.ToInt32(bytes, 4);
            // The count must fit in the bytes after the header, so a negative or oversized count
            // throws before any memory is copied.
            if (count < 0 || count > (bytes.Length - 8) / sizeof(LidarPoint3D))
                throw new ArgumentException("Point count does not match buffer length", nameof(bytes));
            res.points = new LidarPoint3D[count];
            fixed (byte* p = bytes)
            {
                fixed (LidarPoint3D* f = res.points)
                {
                    // Copy all points
                    Buffer.MemoryCopy(p + 8, f, res.points.Length * sizeof(LidarPoint3D), res.points.Length * sizeof(LidarPoint3D));
                }
            }
            return res;
        }

        /** serialize LidarOutput3D with specific length */
        public static unsafe byte[] serialize(LidarOutput3D obj)
        {
            var numPoints = obj.points.Length;
            // Example: three points need 8 + 3 * sizeof(LidarPoint3D) bytes, which is exactly the
            // size deserialize checks against.
            var buf = new byte[8 + numPoints * sizeof(LidarPoint3D)];
            fixed (byte* bp = buf)
            {
                fixed (LidarPoint3D* p = obj.points)
                {
                    *(int*)(bp) = obj.tick;
                    *(int*)(bp + 4) = numPoints;
                    var size = numPoints * sizeof(LidarPoint3D);
                    Buffer.MemoryCopy(p, bp + 8, size, size);
                }
            }
            return buf;
        }


    }

}
