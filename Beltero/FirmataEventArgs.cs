namespace Beltero
{
    #region

    using System;

    using Beltero.Message;

    #endregion

    /// <summary>
    /// Carries the FirmataMessage of a received packet or report, or of a posted message.
    /// </summary>
    public class FirmataEventArgs : EventArgs
    {
        public FirmataEventArgs(FirmataMessage message)
        {
            Data = message;
        }

        public FirmataMessage Data { get; private set; }
    }
}
