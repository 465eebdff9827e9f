namespace Beltero
{
    /// <summary>
    /// Pin modes with their Firmata mode numbers, as sent by the set pin mode request.
    /// </summary>
    public enum PinMode
    {
        DigitalOutput = 1,
        Servo = 4
    }
}
