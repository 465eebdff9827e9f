namespace Beltero
{
    /// <summary>
    /// Bytes of the board's replies. Byte-sized, so ToString("X") prints two hex digits.
    /// </summary>
    public enum ResponseMessageType : byte
    {
        ProtocolVersion = 0x79,
        SysexStart = 0xF0
    }
}
