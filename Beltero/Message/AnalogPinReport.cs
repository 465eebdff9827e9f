namespace Beltero.Message
{
	#region

    using System;

    #endregion

    public class AnalogPinReport : FirmataMessage
    {
        public int Pin { get; private set; }
        public int Value { get; private set; }

        /// <summary>
        /// Decodes the pin from the low nibble and a 14-bit value from two 7-bit data bytes.
        /// Example: E3 3C 05 gives pin 3, value 700.
        /// </summary>
        public AnalogPinReport(byte[] message)
            : base(message)
        {
            if (message.Length != 3)
                throw new FormatException("An analog pin report message is always 3-bytes long.");

            if ((message[0] & 0xF0) != 0xE0)
                throw new FormatException("Message was not in expected format. Control flag mismatch.");

            Pin = message[0] & 0x0F;
            Value = (message[1] & 0x7F) | ((message[2] & 0x7F) << 7);
        }

        public override string ToString()
        {
            return string.Format("AnalogPinReport: [{0}] {1}", Pin, Value);
        }
    }
}
