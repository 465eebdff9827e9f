/*
 * Runs BasicBelteroSample under mono as its user would, once with the board script serving
 * /dev/ttyACM0 and once with no board, and checks the lines the sample prints. With the board, the
 * board's pin and servo log lines must appear in the same gathered output, in the order the demos
 * drive them.
 */
namespace Beltero.Tests
{
    using System;
    using System.IO;
    using System.Linq;

    using Xunit;

    /// <summary>
    /// The sample as its user runs it. Both tests use /dev/ttyACM0, and xunit runs the tests of one
    /// class one at a time.
    /// </summary>
    public class SampleTests
    {
        /// <summary>
        /// The sample's executable is expected beside the test assembly.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BasicBelteroSample.exe");

        [Fact]
        public void TheFourDemosRunAgainstTheBoard()
        {
            // The board script gets the port path followed by the mono command line of the sample.
            using (var run = new ProgramRun("python3", ProgramRun.Board, "/dev/ttyACM0", "mono", Sample))
            {
                // WriteLine adds a fourth line end to these three, which gives one Enter per demo.
                run.Type("\n\n\n");
                Assert.True(run.Exited(120));

                var lines = run.Lines;
                Assert.Contains("Found Arduino at /dev/ttyACM0.", lines);
                Assert.Contains("Attempt to connect to Arduino was successful.", lines);
                Assert.Contains("Firmata Version Received: 2.3.", lines);
                // The mode is set once, then 20 writes alternate between LOW and HIGH, starting
                // with LOW at even i.
                Assert.Equal(new[] { "pin 13 mode OUTPUT" }.Concat(Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? "pin 13 LOW" : "pin 13 HIGH")),
                             lines.Where(line => line.StartsWith("pin 13 ")));
                // The servo sweeps 0, 90, 179, 90, 0 after the config, which is the same
                // 400/1500/24 as in the formatter test, and the pin returns to OUTPUT at the end.
                Assert.Equal(new[] { "pin 3 mode SERVO", "servo 3 config 400/1500/24", "servo 3 at 0", "servo 3 at 90", "servo 3 at 179",
                                     "servo 3 at 90", "servo 3 at 0", "pin 3 mode OUTPUT" },
                             lines.Where(line => line.StartsWith("pin 3 ") || line.StartsWith("servo 3 ")));
            }
        }

        [Fact]
        public void WithNoBoardTheSampleEndsAfterTheFirstEnter()
        {
            using (var run = new ProgramRun("mono", Sample))
            {
                // An empty line is a single Enter, and that is all the sample gets before it must
                // exit within 60 seconds.
                run.Type(string.Empty);
                Assert.True(run.Exited(60));
                Assert.Contains("Our attempt to identify a connected Arduino failed.", run.Lines);
            }
        }
    }
}
