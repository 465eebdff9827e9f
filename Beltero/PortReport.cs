namespace Beltero
{
    /// <summary>
    /// What one probed port answered to a protocol version request. A port that did not answer is
    /// Invalid.
    /// </summary>
    internal class PortReport
    {
        private readonly string _name;

        public PortReport(string portName)
        {
            PortName = portName;
            Invalid = true;
        }

        public PortReport(string portName, int firmataMajorVersion, int firmataMinorVersion, string name)
        {
            PortName = portName;
            FirmataMajorVersion = firmataMajorVersion;
            FirmataMinorVersion = firmataMinorVersion;
            _name = name;
        }

        public string PortName { get; private set; }
        public bool Invalid { get; private set; }
        public int FirmataMajorVersion { get; private set; }
        public int FirmataMinorVersion { get; private set; }

        /// <summary>
        /// Example: "COM3 2.3 StandardFirmata", or "COM4 Invalid" for a port that did not answer.
        /// </summary>
        public override string ToString()
        {
            return Invalid
                       ? string.Format("{0} Invalid", PortName)
                       : string.Format("{0} {1}.{2} {3}", PortName, FirmataMajorVersion, FirmataMinorVersion, _name);
        }
    }
}
