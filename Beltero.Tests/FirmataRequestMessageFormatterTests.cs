/*
 * Pins each Firmata request builder to its exact bytes, with multi-byte values split into 7-bit
 * groups, low group first.
 */
namespace Beltero.Tests
{
    using Xunit;

    public class FirmataRequestMessageFormatterTests
    {
        [Fact]
        public void EachRequestHasFirmatasBytes()
        {
            // The command nibble is C0 for analog reporting or D0 for digital port reporting, ORed
            // with the pin or port, and the second byte is 1 to enable or 0 to disable.
            Assert.Equal(new byte[] { 0xC3, 0x01 }, FirmataRequestMessageFormatter.GenerateReportAnalogPinRequest(3, true));
            Assert.Equal(new byte[] { 0xD1, 0x00 }, FirmataRequestMessageFormatter.GenerateReportDigitalPortRequest(1, false));
            Assert.Equal(new byte[] { 0xFF }, FirmataRequestMessageFormatter.GenerateSystemResetRequest());
            // The third byte is the PinMode number, 1 for DigitalOutput and 4 for Servo.
            Assert.Equal(new byte[] { 0xF4, 0x0D, 0x01 }, FirmataRequestMessageFormatter.GenerateSetPinModeRequest(13, PinMode.DigitalOutput));
            Assert.Equal(new byte[] { 0xF4, 0x03, 0x04 }, FirmataRequestMessageFormatter.GenerateSetPinModeRequest(3, PinMode.Servo));
            Assert.Equal(new byte[] { 0xF0, 0x79, 0xF7 }, FirmataRequestMessageFormatter.GenerateProtocolVersionRequest());
            // 1000 splits as 1000 & 0x7F = 0x68 and 1000 >> 7 = 7.
            Assert.Equal(new byte[] { 0xF0, 0x7A, 0x68, 0x07, 0xF7 }, FirmataRequestMessageFormatter.GenerateSetSamplingIntervalRequest(1000));
            // 255 gives 0x7F and 1, and pin 9 fills the low nibble of E0.
            Assert.Equal(new byte[] { 0xE9, 0x7F, 0x01 }, FirmataRequestMessageFormatter.GenerateAnalogWriteRequest(9, 255));
            Assert.Equal(new byte[] { 0x91, 0x20, 0x00 }, FirmataRequestMessageFormatter.GenerateDigitalWriteRequest(1, 0x20));
            // Inside sysex F0 70 … F7 come pin 3, then 400 = 0x10 + 3·128, 1500 = 0x5C + 11·128
            // and 24 = 0x18 + 0·128.
            Assert.Equal(new byte[] { 0xF0, 0x70, 0x03, 0x10, 0x03, 0x5C, 0x0B, 0x18, 0x00, 0xF7 },
                         FirmataRequestMessageFormatter.GenerateServoConfigRequest(3, 400, 1500, 24));
            // A servo position takes the analog write form, where 90 is 0x5A with a zero high
            // byte.
            Assert.Equal(new byte[] { 0xE3, 0x5A, 0x00 }, FirmataRequestMessageFormatter.GenerateServoPositionRequest(3, 90));
        }
    }
}
