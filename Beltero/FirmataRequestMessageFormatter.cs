namespace Beltero
{
    public static class FirmataRequestMessageFormatter
    {
        private const byte START_SYSEX = 0xF0;
        private const byte END_SYSEX = 0xF7;

        /// <summary>
        /// Generate analog pin enable/disable report byte array 
        /// </summary>
        /// <param name="pinNumber">Any valid analog pin number</param>
        /// <param name="enable">True = Enable report. False = Disable report.</param>
        /// <returns></returns>
        public static byte[] GenerateReportAnalogPinRequest(int pinNumber, bool enable)
        {
            // The pin number is ORed into the low nibble of the command byte, so only 0-15 fit;
            // larger values spill into the command bits. Enabling pin 3 gives C3 01.
            return new[] { (byte)(0xC0 | pinNumber), (byte)(enable ? 1 : 0) };
        }

        /// <summary>
        /// Generate digital port enable/disable report byte array
        /// </summary>
        /// <param name="port">Valid values are: 0 for digital pins 2-8, and 1 for digital pins 9-13</param>
        /// <param name="enable">True = Enable report. False = Disable report.</param>
        /// <returns></returns>
        public static byte[] GenerateReportDigitalPortRequest(int port, bool enable)
        {
            // Same layout as the analog report request. Disabling port 1 gives D1 00.
            return new[] { (byte)(0xD0 | port), (byte)(enable ? 1 : 0) };
        }

        public static byte[] GenerateSystemResetRequest()
        {
            return new[] { (byte)0xFF };
        }

        public static byte[] GenerateSetPinModeRequest(int pinNumber, PinMode mode)
        {
            // Pin and mode are cast straight to bytes, so both must fit in 0-255.
            return new[] { (byte)0xF4, (byte)pinNumber, (byte)mode };
        }

        public static byte[] GenerateProtocolVersionRequest()
        {
            return new[] { START_SYSEX, (byte)0x79, END_SYSEX };
        }

        /// <summary>
        /// The interval is split into two 7-bit bytes. Example: 1000 ms gives F0 7A 68 07 F7.
        /// </summary>
        public static byte[] GenerateSetSamplingIntervalRequest(int milliseconds)
        {
            var millisBytes = milliseconds.ToTwo7BitBytes();

            var message = new byte[] { START_SYSEX, 0x7A, 0, 0, END_SYSEX };
            message[2] = millisBytes[0];
            message[3] = millisBytes[1];

            return message;
        }

        public static byte[] GenerateAnalogWriteRequest(int pinNumber, int value)
        {
            var valueBytes = value.ToTwo7BitBytes();

            // Example: pin 9, value 255 gives E9 7F 01.
            return new[] { (byte)(0xE0 | pinNumber), valueBytes[0], valueBytes[1] };
        }

	    public static byte[] GenerateDigitalWriteRequest(int portNumber, int value)
	    {
            var valueBytes = value.ToTwo7BitBytes();

            // The value is a 14-bit port bitmask: the low 7 bits go in the first data byte, the
            // next 7 in the second.
            return new[] { (byte)(0x90 | portNumber), valueBytes[0], valueBytes[1] };
	    }

        /// <summary>
        /// Each number is split into two 7-bit bytes. Example: pin 3, pulses 400 and 1500, angle
        /// 24 give F0 70 03 10 03 5C 0B 18 00 F7.
        /// </summary>
        public static byte[] GenerateServoConfigRequest(int pinNumber, int minPulse, int maxPulse, int angle)
        {
            var minPulseBytes = minPulse.ToTwo7BitBytes();
            var maxPulseBytes = maxPulse.ToTwo7BitBytes();
            var angleBytes = angle.ToTwo7BitBytes();

            return new[] { START_SYSEX, (byte)0x70, (byte)pinNumber,
                           minPulseBytes[0], minPulseBytes[1], maxPulseBytes[0], maxPulseBytes[1],
                           angleBytes[0], angleBytes[1], END_SYSEX };
        }

        /// <summary>
        /// Firmata moves a servo with the analog message on its pin. Example: pin 3, angle 90
        /// gives E3 5A 00.
        /// </summary>
        public static byte[] GenerateServoPositionRequest(int pinNumber, int angle)
        {
            return GenerateAnalogWriteRequest(pinNumber, angle);
        }
    }
}
