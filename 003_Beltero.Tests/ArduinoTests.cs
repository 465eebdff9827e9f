namespace Beltero.Tests
{
    using System;

    using Xunit;

    public class ArduinoTests
    {
        [Fact]
        public void BaudRateOver115200IsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => new Arduino("/dev/null", 230400));
        }

        [Fact]
        public void PostOnAConnectionThatIsNotOpenThrows()
        {
            using (var arduino = new Arduino("/dev/null"))
            {
                Assert.Throws<InvalidOperationException>(() => arduino.Post(FirmataRequestMessageFormatter.GenerateSystemResetRequest()));
            }
        }
    }
}
