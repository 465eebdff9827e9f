/*
 * Parses a three-byte Firmata digital message: the low nibble of a 0x90 command byte is the port,
 * and the next two 7-bit bytes form its pin bits. For example, 91 05 01 gives port 1 and value 5 |
 * 1<<7 = 133.
 */
namespace Beltero.Message
{
	#region

    using System;

    #endregion

    public class DigitalPortReport : FirmataMessage
    {
        public int Port { get; protected set;}
        public int Value { get; protected set;}
        public DigitalPortReport(byte[] message)
            : base(message)
        {
            if(message.Length != 3)
                throw new FormatException("A digital pin report message is always 3-bytes long.");

            var controlByte = (byte)(message[0] & 0xF0);
            if (controlByte != 0x90)
                throw new FormatException("Message was not in expected format. Control flag mismatch.");

            Port = message[0] & 0x0F;
            // Masking happens in place, so the raw bytes held by the base class lose their top
            // bits too.
            message[1] &= 0x7F;
            message[2] &= 0x7F;
            Value = message[1] | (message[2] << 7);
        }

        public override string ToString()
        {
            return string.Format("DigitalPortReport: [{0}] {1}", Port, Value);
        }
    }
}
