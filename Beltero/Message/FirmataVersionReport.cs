/*
 * Parses a Firmata protocol version reply. It checks the first, second and last bytes, takes bytes
 * 2 and 3 as major and minor, and builds the name from the printable bytes after them.
 */
namespace Beltero.Message
{
	#region

	using System;
    using System.Text;

    #endregion

    public class FirmataVersionReport : FirmataMessage
	{
		public int MajorVersion { get; private set; }
		public int MinorVersion { get; private set; }
		public string Name { get; private set; }

		public FirmataVersionReport(byte[] message)
            : base(message)
		{
            if (message[0] != (byte)ResponseMessageType.SysexStart)
			    throw new FormatException(string.Format("Message was not in expected format. "
                                                        + "Expected: message[0] = {0}",
			                                             ResponseMessageType.SysexStart.ToString("X")));
            if (message[1] != (byte)ResponseMessageType.ProtocolVersion)
		        throw new FormatException(string.Format("Message was not in expected format. "
                                                        + "Expected: message[1] = {0}",
                                                         ResponseMessageType.ProtocolVersion.ToString("X")));
            if (message[message.GetUpperBound(0)] != 0xF7)
                throw new FormatException(string.Format("Message was not in expected format. "
                                                        + "Expected: message[{0}] = {1}",
                                                         message.GetUpperBound(0),
                                                         "F7"));

			// A three-byte message passes every check above, then throws IndexOutOfRangeException
			// here instead of FormatException.
			MajorVersion = message[2];
			MinorVersion = message[3];

            var sb = new StringBuilder(message.Length - 4);
            // The closing F7 becomes U+00F7, a math symbol, so the filter drops it. For example,
            // 41 42 F7 after the versions gives the name AB.
            for (var i = 4; i < message.Length; i++)
            {
                var c = (char)message[i];
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || char.IsPunctuation(c))
                    sb.Append(c);
            }

            Name = sb.ToString();
		}

        public override string ToString()
        {
            return string.Format("{0}.{1} {2}", MajorVersion, MinorVersion, Name);
        }
	}
}
