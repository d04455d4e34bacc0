/*
 * Checks that MainIOObject lists exactly the expected driver names, and that init returns null
 * both for an unknown name and for LMS511 given an empty argument array. It reads the console
 * messages by redirecting Console.Out and restores it in a finally block, even when an assertion
 * fails.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LidarController.Tests
{
    public class MainIOObjectTests
    {
        [Fact]
        public void ListsEveryDriverAndRefusesUnknownNameOrArgumentCount()
        {
            var main = new MainIOObject();
            // Both sides are sorted, so only the set of names counts, not the order
            // AvailableLidarTypes uses.
            Assert.Equal(new[] { "Helios16", "Hinson2D", "LeishenC16", "LMS511", "LTME02A", "Mid360", "Ouster", "RSLidar16", "RSLidarM1",
                "sdkeli", "sicknano", "SimulateLidar2D", "SimulateLidar3D", "Siminics", "WLR719Lidar", "WLR720Lidar" }.OrderBy(n => n),
                main.AvailableLidarTypes.OrderBy(n => n));

            // The writer is saved so the finally block can put it back.
            var console = Console.Out;
            var said = new StringWriter();
            Console.SetOut(said);
            try
            {
                Assert.Null(main.init("NoSuchLidar", new object[0]));
                Assert.Null(main.init("LMS511", new object[0]));
            }
            finally { Console.SetOut(console); }
            Assert.Contains("No such lidar...", said.ToString());
            Assert.Contains("[Lidar LMS511] init  failed", said.ToString());
        }
    }
}
