/*
 * Exercises Arduino against a Python board script that each test starts on its own temporary path,
 * posting Firmata requests and checking the events and cached state that should follow. Event
 * handlers fill concurrent queues, and the test thread polls those queues with SpinWait for up to
 * five seconds because replies come back asynchronously. Two tests need no board and check only
 * the constructor's range check and the error for a connection that is not open.
 */
namespace Beltero.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using Beltero.Message;

    using Xunit;

    public class ArduinoTests
    {
        [Fact]
        public void BaudRateOver115200IsRefused()
        {
            // 230400 is twice the 115200 limit in the test name, and the constructor itself must
            // reject it with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => new Arduino("/dev/null", 230400));
        }

        [Fact]
        public void PostOnAConnectionThatIsNotOpenThrows()
        {
            // The connection is built with only a path and never opened, so Post must throw
            // InvalidOperationException.
            using (var arduino = new Arduino("/dev/null"))
            {
                Assert.Throws<InvalidOperationException>(() => arduino.Post(FirmataRequestMessageFormatter.GenerateSystemResetRequest()));
            }
        }

        [Fact]
        public void AnalogReportsReachTheirEventAndGetAnalogValueWhileAVersionIsAsked()
        {
            string path;
            // Nested usings dispose the inner object first, so the Arduino is closed before the
            // board process ends; these tests pass true as the third argument and then post
            // successfully.
            using (StartBoard(out path, "A3 700"))
            using (var arduino = new Arduino(path, 57600, true))
            {
                var analogReports = new ConcurrentQueue<AnalogPinReport>();
                var versionReports = new ConcurrentQueue<FirmataVersionReport>();
                arduino.AnalogPinReportReceived += (s, e) => analogReports.Enqueue((AnalogPinReport)e.Data);
                arduino.FirmataVersionReportReceived += (s, e) => versionReports.Enqueue((FirmataVersionReport)e.Data);

                arduino.Post(FirmataRequestMessageFormatter.GenerateReportAnalogPinRequest(3, true));
                // The value 700 comes from the typed reading A3 700, and once the event has fired,
                // GetAnalogValue must return the same number.
                Assert.True(SpinWait.SpinUntil(() => analogReports.Any(r => r.Pin == 3 && r.Value == 700), 5000));
                Assert.Equal(700, arduino.GetAnalogValue(3));

                arduino.Post(FirmataRequestMessageFormatter.GenerateProtocolVersionRequest());
                Assert.True(SpinWait.SpinUntil(() => versionReports.Any(), 5000));
                // Single also requires that exactly one version report arrived, and the board
                // script answers with version 2.3.
                Assert.Equal("2.3", versionReports.Single().MajorVersion + "." + versionReports.Single().MinorVersion);
            }
        }

        [Fact]
        public void DigitalReportSetsItsPortsBitsOfDigitalPinState()
        {
            string path;
            using (StartBoard(out path, "D2 1", "D13 1"))
            using (var arduino = new Arduino(path, 57600, true))
            {
                var portReports = new ConcurrentQueue<DigitalPortReport>();
                arduino.DigitalPortReportReceived += (s, e) => portReports.Enqueue((DigitalPortReport)e.Data);

                // Both ports must be enabled so that each reading reaches DigitalPinState through
                // its own port report.
                arduino.Post(FirmataRequestMessageFormatter.GenerateReportDigitalPortRequest(0, true));
                arduino.Post(FirmataRequestMessageFormatter.GenerateReportDigitalPortRequest(1, true));
                // The last report is handed on when the next packet starts.
                arduino.Post(FirmataRequestMessageFormatter.GenerateProtocolVersionRequest());

                Assert.True(SpinWait.SpinUntil(() => portReports.Any(r => r.Port == 1), 5000));
                // Pin 2 is bit 2 of port 0 and pin 13 is bit 5 of port 1, and merged into one
                // state they give 4 + 8192 = 8196.
                Assert.Equal((1 << 13) | (1 << 2), arduino.DigitalPinState.Data);
            }
        }

        [Fact]
        public void PostRaisesMessagePostedAndAnUnknownReplyRaisesUnknownMessageReceived()
        {
            string path;
            using (StartBoard(out path))
            using (var arduino = new Arduino(path, 57600, true))
            {
                var posted = new ConcurrentQueue<byte[]>();
                var unknown = new ConcurrentQueue<byte[]>();
                arduino.MessagePosted += (s, e) => posted.Enqueue(e.Data.GetRawMessage());
                arduino.UnknownMessageReceived += (s, e) => unknown.Enqueue(e.Data.GetRawMessage());

                arduino.Post(new byte[] { 0xF9 });
                arduino.Post(FirmataRequestMessageFormatter.GenerateProtocolVersionRequest());

                // This is asserted right after Post with no wait, so MessagePosted must be raised
                // during Post, in posting order, carrying the raw bytes sent.
                Assert.Equal(new[] { new byte[] { 0xF9 }, new byte[] { 0xF0, 0x79, 0xF7 } }, posted);
                Assert.True(SpinWait.SpinUntil(() => unknown.Any(), 5000));
                // F9 02 03 is the only unknown message expected, so the reply to the version
                // request must not arrive through this event.
                Assert.Equal(new byte[] { 0xF9, 0x02, 0x03 }, unknown.Single());
            }
        }

        /// <summary>
        /// Starts the board stand-in on a path of its own and types its readings, waiting for it
        /// to take each.
        /// </summary>
        private static ProgramRun StartBoard(out string path, params string[] readings)
        {
            // A GUID in the name keeps each test's board path distinct within the shared temp
            // folder.
            path = Path.Combine(Path.GetTempPath(), "board-" + Guid.NewGuid().ToString("N"));
            var board = new ProgramRun("python3", ProgramRun.Board, path);
            foreach (var reading in readings)
                board.Type(reading);
            // The board prints one line when it starts and one per reading, so without this wait
            // the first request could reach it before its readings are taken.
            Assert.True(board.WaitForLines(1 + readings.Length));

            return board;
        }
    }
}
