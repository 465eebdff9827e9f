namespace Beltero
{
	#region

	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO.Ports;
	using System.Linq;
	using System.Text;

	using BitFactory.Logging;
	
    using Beltero.Message;

    #endregion

	/// <summary>
	/// Wraps a serial connection to the board. SerialListener frames incoming bytes, and this class
	/// dispatches them by first byte to typed report events.
	/// </summary>
	public class Arduino : IDisposable
	{
		private readonly List<int> _analogPinValue = new List<int>(6);

	    /// <summary>
	    /// Port 0 owns bits 0-7 and port 1 bits 8-15 of the pin state: pin n is bit n, and a port
	    /// carries 8 pins.
	    /// </summary>
	    private const int PORT_0_MASK = 0xFF;
        private const int PORT_1_MASK = 0xFF00;
	
        private const int AUTODETECT_TIMEOUT_SECONDS = 5;

	    private BitVector32 _digitalPinMode;

        private static FileLogger _logger;

        private SerialListener _serialListener;

        private bool _disposed;

        public string PortName
	    {
            get { return SerialPort.PortName; }
	    }
        public int BaudRate
	    {
            get { return SerialPort.BaudRate; }
	    }

        internal static FileLogger Logger
	    {
            get
            {
                // Created on first use and shared by every Arduino, ArduinoFinder and
                // SerialListener.
                if(_logger == null)
                {
                    _logger = new FileLogger("Arduino.log")
                              { Enabled = true };
                }

                return _logger;
            }
	    }

		/// <summary>
		/// Gets or sets the SerialPort the Arduino is monitoring.
		/// </summary>
		protected SerialPort SerialPort { get; private set; }

		protected int BoardMask { get; set; }

	    /// <summary>
	    /// Both accessors apply BoardMask, so mode bits outside the board's pins never survive.
	    /// With BoardMask 0, every mode reads as 0.
	    /// </summary>
	    protected BitVector32 DigitalPinMode
		{
			get { return new BitVector32(_digitalPinMode.Data & BoardMask); }
			set { _digitalPinMode = new BitVector32(value.Data & BoardMask); }
		}

        public BitVector32 DigitalPinState { get; internal set; }
		public bool IsConnected
		{
			get { return SerialPort.IsOpen; }
		}

        /// <summary>
        /// Probes all ports for up to five seconds and uses the first valid report at 57600 baud.
        /// Throws NotSupportedException if none answered. The port is not opened here; Connect must
        /// be called.
        /// </summary>
        public Arduino()
        {
            Logger.LogInfo("Arduino", "Attempting to identify Arduino port.");

            // Disposing the finder cancels probes still running after the timeout and waits for
            // them.
            using (var finder = new ArduinoFinder())
            {
                Logger.LogInfo("Arduino", "Polling has begun.");
                var possibleReports = finder.GetPortList(TimeSpan.FromSeconds(AUTODETECT_TIMEOUT_SECONDS)).Where(port => !port.Invalid);
                var report = possibleReports.FirstOrDefault();
                if(report != null)
                {
                    Logger.LogInfo("Arduino", string.Format("Arduino found: {0}", report));
                    Initialize(report.PortName, 57600);
                }
                else
                {
                    var ex = new NotSupportedException("Unable to locate Arduino connected to a serial port. "
                                                       + "If an Arduino is connected it did not respond, "
                                                       + "please load the 'StandardFirmata' sketch on it and reset it.");
                    Logger.LogError("Arduino", ex);
                    throw ex;
                }
            }
        }

        public Arduino(string portName)
			: this(portName, 57600, false)
		{
		}

        public Arduino(string portName, int baudRate)
			: this(portName, baudRate, false)
		{
		}
		
        /// <summary>
		/// Initializes a new instance of the Arduino.
		/// </summary>
		/// <param name="portName">The name of the port the Arduino is connected on.</param>
		/// <param name="baudRate">The baud rate for communicating with the Arduino.</param>
		/// <param name="autoOpen">True if the serial port should be opened on instantiation; False to have the implementer open it.</param>
		public Arduino(string portName, int baudRate, bool autoOpen)
		{
            Initialize(portName, baudRate, autoOpen);
		}

        /// <summary>
        /// Only an upper baud rate bound is checked. The listener created here is not started;
        /// Connect replaces it with a started one.
        /// </summary>
        private void Initialize(string portName, int baudRate, bool autoOpen = false)
        {
            Logger.LogInfo("Arduino", string.Format("Initializing: {0} {1}", portName, baudRate));

            if (baudRate > 115200)
            {
                throw new ArgumentOutOfRangeException("baudRate", baudRate, "Value exceeds maximum baud rate of 115200.");
            }

            SerialPort = new SerialPort(portName, baudRate);
            _serialListener = new SerialListener(SerialPort);

            if (autoOpen)
            {
                Connect();
            }
		}

        /// <summary>
        /// Raises the UnknownMessageReceived event.
        /// </summary>
        /// <param name="message">The FirmataMessage information that was received.</param>
		protected virtual void OnUnknownMessageReceived(FirmataMessage message)
		{
		    Logger.LogInfo("Arduino", string.Format("OnUnknownMessageReceived: {0}", message.GetRawMessage().ToHexString()));

            if (UnknownMessageReceived != null)
                UnknownMessageReceived(this, new FirmataEventArgs(message));
		}

        /// <summary>
        /// Raises the AnalogPinReportReceived event.
        /// </summary>
        /// <param name="message">The analog pin report information that was received.</param>
		protected virtual void OnAnalogPinReportReceived(AnalogPinReport message)
        {
            Logger.LogInfo("Arduino", string.Format("OnAnalogPinReportReceived: {0}", message));

            if (message == null) 
                return;

            // Keeps the pin's latest reading for GetAnalogValue.
            while (_analogPinValue.Count <= message.Pin)
                _analogPinValue.Add(0);
            _analogPinValue[message.Pin] = message.Value;

            if (AnalogPinReportReceived != null)
				AnalogPinReportReceived(this, new FirmataEventArgs(message));
		}

        /// <summary>
        /// Raises the DigitalPortReportReceived event.
        /// </summary>
        /// <param name="message">The digital pin report information that was received.</param>
		protected virtual void OnDigitalPortReportReceived(DigitalPortReport message)
        { 
            Logger.LogInfo("Arduino", string.Format("OnDigitalPortReportReceived: {0}", message));

            // The report replaces its port's bits and keeps the other port's.
            var mask = (message.Port == 0 ? PORT_0_MASK : PORT_1_MASK);
            DigitalPinState = new BitVector32((DigitalPinState.Data & ~mask) | ((message.Value << (8 * message.Port)) & mask));
            if (DigitalPortReportReceived != null)
                DigitalPortReportReceived(this, new FirmataEventArgs(message));
		}

        /// <summary>
        /// Raises the FirmataVersionReportReceived event.
        /// </summary>
        /// <param name="message">The firmata report information that was received.</param>
		protected virtual void OnFirmataVersionReportReceived(FirmataVersionReport message)
        {
            Logger.LogInfo("Arduino", string.Format("OnFirmataVersionReportReceived: {0}", message));
            if (message == null)
                return;

            if (FirmataVersionReportReceived != null)
                FirmataVersionReportReceived(this, new FirmataEventArgs(message));
		}

        private void ProcessSerialData(byte[] data)
        {
            try
            {
                Logger.LogInfo(string.Format("Processing Serial Data: {0}", data.ToHexString()));

                // Analog and digital reports are matched on the command nibble, whose low nibble is
                // the pin or port; F0 and the other system bytes are matched whole.
                switch (data[0] < 0xF0 ? data[0] & 0xF0 : data[0])
				{
					case 0xF0:
                        OnFirmataVersionReportReceived(new FirmataVersionReport(data));
						break;

					case 0xE0:
                        OnAnalogPinReportReceived(new AnalogPinReport(data));
						break;

					case 0x90:
                        OnDigitalPortReportReceived(new DigitalPortReport(data));
						break;

					default:
                        OnUnknownMessageReceived(new FirmataMessage(data));
						break;
				}
            }
            catch (Exception ex)
            {
                var sb = new StringBuilder();
                sb.AppendFormat("ERROR {0} [ ", ex);
                foreach (var b in data)
                {
                    sb.AppendFormat("{0:X} ", b);
                }
                sb.Append("]");

                Logger.LogWarning(sb.ToString());
            }
        
        }

        /// <summary>
        /// This event occurs when the <see cref="Arduino">Arduino</see> posts a message.
        /// </summary>
        public EventHandler<FirmataEventArgs> MessagePosted { get; set; }

        /// <summary>
        /// This event occurs when the <see cref="Arduino">Arduino</see> reads a analog pin report.
        /// </summary>
        public EventHandler<FirmataEventArgs> AnalogPinReportReceived { get; set; }

        /// <summary>
        /// This event occurs when the <see cref="Arduino">Arduino</see> reads a digital port report.
        /// </summary>
        public EventHandler<FirmataEventArgs> DigitalPortReportReceived { get; set; }

        /// <summary>
        /// This event occurs when the <see cref="Arduino">Arduino</see> reads a version report.
        /// </summary>
        public EventHandler<FirmataEventArgs> FirmataVersionReportReceived { get; set; }

        /// <summary>
        /// This event occurs when the <see cref="Arduino">Arduino</see> reads a message but cannot discern its type.
        /// </summary>
        public EventHandler<FirmataEventArgs> UnknownMessageReceived { get; set; }

		public int GetAnalogValue(int pinNumber)
		{
			// Throws ArgumentOutOfRangeException until a report for pinNumber or a higher pin has
			// been received.
			return _analogPinValue[pinNumber];
		}

	    /// <summary>
	    /// Static, so Connect and Disconnect are serialized across all instances, not per board.
	    /// </summary>
	    private static readonly object _serialPortLock = new object();

        /// <summary>
        /// Opens a new serial port connection.
        /// </summary>
        public void Connect()
        {
            lock (_serialPortLock)
            {
                if (SerialPort.IsOpen)
                {
                    Logger.LogWarning("Arduino", "Attempt to open serial port that is already open [" + SerialPort.PortName + "]");
                }
                else
                {
                    SerialPort.Open();
                }

                // Every call replaces the listener with a fresh, started one that subscribes
                // ProcessSerialData, even when the port was already open.
                if (_serialListener != null)
                    _serialListener.Dispose();
                _serialListener = new SerialListener(SerialPort, true);
                _serialListener.PacketReceived += (s, e) => ProcessSerialData(e.Data.GetRawMessage());
            }
        }

        /// <summary>
        /// Closes a serial port connection.
        /// </summary>
        public void Disconnect()
		{
            lock(_serialPortLock)
            {
			    if (SerialPort.IsOpen)
			    {
                    // Disposing the listener waits for its read loop to end, so the port is closed
                    // only after nothing reads from it.
                    _serialListener.Dispose();
                    _serialListener = null;
				    SerialPort.Close();
			    }
			    else
			    {
					Logger.LogWarning("Arduino", "Attempt to close serial port that is not open [" + SerialPort.PortName + "]");
			    }
            }
		}

	    /// <summary>
        /// Posts the specified message to the Arduino.
        /// </summary>
        /// <param name="message">The message to post.</param>
		public void Post(byte[] message)
        {
            Logger.LogInfo("Arduino", string.Format("Post({0})", message.ToHexString()));
            if (!SerialPort.IsOpen)
                throw new InvalidOperationException("Post operation is not valid for a closed connection. Call Open() method first.");

            // Blocking write. Callers build the bytes with FirmataRequestMessageFormatter.
            SerialPort.Write(message, 0, message.Length);

            if (MessagePosted != null)
                MessagePosted(this, new FirmataEventArgs(new FirmataMessage(message)));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(_disposed)
                return;

            // Order matters: Disconnect stops and nulls the listener before the port closes. The
            // final listener dispose therefore only reaches the unstarted listener left by
            // Initialize when Connect was never called.
            if (disposing)
            {
                if (SerialPort.IsOpen)
                {
                    Disconnect();
                }

                if (SerialPort != null)
                {
                    SerialPort.Close();
                    SerialPort.Dispose();
                }

                if (_serialListener != null)
                {
                    _serialListener.Dispose();
                }
                _disposed = true;
            }
        }

        ~Arduino()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
    }
}
