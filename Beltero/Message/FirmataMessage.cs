/*
 * Wraps a message's bytes, kept by reference, and hands callers a fresh copy each time.
 */
namespace Beltero.Message
{
    #region


    #endregion

    public class FirmataMessage
	{
		private readonly byte[] _rawData;

		public byte[] GetRawMessage()
		{
			return (byte[])_rawData.Clone();
		}

		public FirmataMessage(byte[] message)
		{
			_rawData = message;
		}
	}
}
