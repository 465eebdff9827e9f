namespace Beltero
{
    #region

    using System;
    using System.Text;

    #endregion

    internal static class Extensions
    {
	    /// <summary>
	    /// Renders each byte as two uppercase hex digits separated by spaces, e.g. {0x0A, 0xF7}
	    /// gives "Byte[]{0A F7}". An empty array gives "Byte[]{}".
	    /// </summary>
	    public static string ToHexString(this byte[] bytes)
		{
			var builder = new StringBuilder();
		    builder.Append("Byte[]{");

			for (var i = 0; i < bytes.Length; i++)
			{
			    var b = bytes[i];
			    builder.Append(b.ToString("X2"));
			    if (!(i + 1 == bytes.Length))
			    {
			        builder.Append(" ");    
			    }
			}
		    builder.Append("}");

			return builder.ToString();
		}

		/// <summary>
		/// Convert integer to 2 7-bit, 1-bit-padded bytes
		/// </summary>
		/// <param name="value">Integer to convert</param>
		/// <returns>2-byte array</returns>
		public static byte[] ToTwo7BitBytes(this int value)
		{
			// Bits above 13 are dropped, so values must stay below 16384. Example: 1000 (0x3E8)
			// gives 0x68 and 0x07.
			return new[] { (byte)(value & Convert.ToInt32("01111111", 2)), //LSB to MSB: bits 0-6
						   (byte)((value >> 7) & Convert.ToInt32("01111111", 2)) }; //LSB to MSB: bits 7-13
		}
    }
}
