/*
 * Checks that each report type decodes its 7-bit Firmata fields, and that its constructor throws
 * FormatException for a wrong length, command nibble or fixed byte. The exception message must
 * name the rule that failed.
 */
namespace Beltero.Tests
{
    using System;

    using Beltero.Message;

    using Xunit;

    public class ReportTests
    {
        [Fact]
        public void ReportsDecodeTheirPinOrPortAndValue()
        {
            var analog = new AnalogPinReport(new byte[] { 0xE3, 0x3C, 0x05 });
            Assert.Equal(3, analog.Pin);
            // 0x3C + (0x05 << 7) = 60 + 640 = 700, and the pin is the low nibble of 0xE3.
            Assert.Equal(700, analog.Value);

            var digital = new DigitalPortReport(new byte[] { 0x91, 0x05, 0x01 });
            Assert.Equal(1, digital.Port);
            // 5 + (1 << 7) = 133, and the port is the low nibble of 0x91.
            Assert.Equal(133, digital.Value);

            var version = new FirmataVersionReport(new byte[] { 0xF0, 0x79, 0x02, 0x03, (byte)'S', 0x00, (byte)'F', 0x00, 0xF7 });
            Assert.Equal(2, version.MajorVersion);
            Assert.Equal(3, version.MinorVersion);
            // The name bytes 'S' 00 'F' 00 between the version bytes and F7 must decode to SF, so
            // the zero bytes add no characters.
            Assert.Equal("SF", version.Name);
        }

        /// <summary>
        /// 0x93 carries the digital command nibble 90, so the control flag check fails even though
        /// the length is right.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xE3, 0x3C }, "3-bytes")]
        [InlineData(new byte[] { 0x93, 0x3C, 0x05 }, "Control flag")]
        public void AnalogPinReportRejectsOtherMessages(byte[] message, string expected)
        {
            // Only a substring of the exception message is matched, so the wording around it may
            // change.
            Assert.Contains(expected, Assert.Throws<FormatException>(() => new AnalogPinReport(message)).Message);
        }

        /// <summary>
        /// E1 is an analog command, which mirrors the analog test above.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0x91, 0x05, 0x01, 0x00 }, "3-bytes")]
        [InlineData(new byte[] { 0xE1, 0x05, 0x01 }, "Control flag")]
        public void DigitalPortReportRejectsOtherMessages(byte[] message, string expected)
        {
            Assert.Contains(expected, Assert.Throws<FormatException>(() => new DigitalPortReport(message)).Message);
        }

        /// <summary>
        /// Each case breaks one fixed position of a five-byte version message: the sysex start, the
        /// version command, or the closing byte at index 4.
        /// </summary>
        [Theory]
        [InlineData(new byte[] { 0xF1, 0x79, 0x02, 0x03, 0xF7 }, "message[0] = F0")]
        [InlineData(new byte[] { 0xF0, 0x71, 0x02, 0x03, 0xF7 }, "message[1] = 79")]
        [InlineData(new byte[] { 0xF0, 0x79, 0x02, 0x03, 0x00 }, "message[4] = F7")]
        public void FirmataVersionReportRejectsOtherMessages(byte[] message, string expected)
        {
            Assert.Contains(expected, Assert.Throws<FormatException>(() => new FirmataVersionReport(message)).Message);
        }
    }
}
