namespace Beltero
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    using Beltero.Message;

    #endregion

    /// <summary>
    /// SerialListener monitors a serial port for messages sent from an Arduino.
    /// </summary>
    internal class SerialListener : IDisposable
    {
        /// <summary>
        /// Holds bytes that have been read but not yet framed. Only the monitor task touches it.
        /// </summary>
        private readonly Queue<byte> _serialQueue = new Queue<byte>();

        private readonly SerialPort _serialPort;

        private Task _monitorTask;

        private readonly List<byte> _messageBuffer = new List<byte>();

        private bool _inSysex;

        public EventHandler<FirmataEventArgs> PacketReceived;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private bool _disposed;

        /// <summary>
        /// The task is started only once, either here via autoStart or through Start; starting a
        /// Task twice throws InvalidOperationException.
        /// </summary>
        public SerialListener(SerialPort serialPort, bool autoStart = false)
        {
            LogInfo("Constructor being initialized. Values[serialPort={0} autoStart={1}]", serialPort, autoStart);

            _serialPort = serialPort;
            // Passing the token makes the task end as Canceled if cancellation arrives before it
            // starts, so Stop does not spin forever on an unstarted listener.
            _monitorTask = new Task(Monitor, _cancellationTokenSource.Token);
            if (autoStart)
                Start();
        }

        public void Start()
        {
            LogInfo("Starting.");
            _monitorTask.Start();
        }

        /// <summary>
		/// This routine iterates on a loop checking for data on the serial port.
		/// </summary>
        private void Monitor()
        {
            LogInfo("Monitoring of serial port {0} has started.", _serialPort.PortName);


            // Cancellation is checked only once per second, so Stop can wait about a second after
            // Cancel.
            var cancelRequestNext = DateTime.Now.AddMilliseconds(1000);
            var pollingForRequest = true;

            while (pollingForRequest)
            {
                try
                {
                    var bytesAvailable = _serialPort.BytesToRead;

                    // Parsing runs only once the port has no pending bytes, so a burst is queued
                    // in full before it is framed.
                    if (bytesAvailable == 0 && _serialQueue.Count > 0)
                        ParseMessage();

                    if (bytesAvailable > 0)
                    {
                        LogInfo("About to read {0} bytes from the serial port.", bytesAvailable);
                    }

                    // Reads exactly the count sampled above. Bytes arriving later are picked up on
                    // the next pass.
                    for (var i = 0; i < bytesAvailable; i++)
                    {
                        _serialQueue.Enqueue((byte) _serialPort.ReadByte());
                    }

                    if (DateTime.Now > cancelRequestNext)
                    {
                        LogInfo("Serial wait deadline has passed. So we're checking for a cancellation request.");
                        if (_cancellationTokenSource.IsCancellationRequested)
                            pollingForRequest = false;

                        if (pollingForRequest)
                        {
                            LogInfo("No cancel request.");
                        }
                        else
                        {
                            LogInfo("Cancel has been requested.");
                        }

                        cancelRequestNext = DateTime.Now.AddMilliseconds(1000);
                    }

                }
                catch (Exception ex)
				{
					LogInfo("We've gobbled up this exception: {0}", ex);
					break;
				}
            }

            LogInfo("Done monitoring serial port {0}.", _serialPort.PortName);
        }

        /// <summary>
        /// Stops monitoring the serial port for messages.
        /// </summary>
        private void Stop()
        {
            LogInfo("Stop requested.");
            if(_monitorTask == null)
                return;

            _cancellationTokenSource.Cancel();
            // Busy-waits for the monitor task to finish, which can take up to the one-second
            // cancellation interval.
            while (!_monitorTask.IsFaulted && !_monitorTask.IsCompleted && !_monitorTask.IsCanceled)
            {
            }

            _monitorTask.Dispose();
            _monitorTask = null;

            LogInfo("Stop routine has ended.");
        
        }

        /// <summary>
        /// This method parses the next message packet from the serial data queue.
        /// </summary>
        private void ParseMessage()
		{
			// Set the flag that we are not in a Sysex message.
		    _inSysex = false;

		    // F0 through F7 forms one sysex packet. Outside sysex, a byte with the top bit set
		    // flushes the buffered packet and starts a new one. The last non-sysex packet stays
		    // buffered until the next command byte arrives.
		    while (_serialQueue.Count > 0)
            {
                var b = _serialQueue.Dequeue();
                switch (b)
                {
                    // [START_SYSEX]
                    // Note: Sysex messages range in length from 5 to any number of bytes.
                    case 0xF0: 
                        // A basic packet still buffered is handed on before the sysex starts.
                        HandOnBasicPacket();
                        _inSysex = true;

                        // Add this byte to our message buffer.
                        _messageBuffer.Add(b);
                        break;

                    // [END_SYSEX]
                    // Note: Sysex messages range in length from 5 to any number of bytes.
                    case 0xF7:
                        _inSysex = false;

                        // Add this byte to our message buffer.
                        _messageBuffer.Add(b);

                        LogInfo("We've got a sysex packet: {0}", _messageBuffer.ToArray().ToHexString());
                        OnPacketReceived(new FirmataMessage(_messageBuffer.ToArray()));

                        _messageBuffer.Clear();
                        break;

                    default:
                        if (_inSysex)
                        {
                            // We are currently parsing a sysex message. So, add this 
                            // byte to our message buffer.
                            _messageBuffer.Add(b);
                        }
                        else
                        {
                            // Not currently processing a sysex message.
                            if (IsCommandByte(b))
                            {
                                HandOnBasicPacket();
                            }
                            // We're starting a new message, so, add this byte to
                            // our message buffer.
                            _messageBuffer.Add(b);
                        }
                        break;
                }
	        }
		}

        private void HandOnBasicPacket()
        {
            if (_messageBuffer.Count == 0)
                return;

            LogInfo("We've got a basic packet: {0}", _messageBuffer.ToArray().ToHexString());
            OnPacketReceived(new FirmataMessage(_messageBuffer.ToArray()));

            _messageBuffer.Clear();
        }

        private static bool IsCommandByte(byte current)
		{
			// Command and status bytes have the top bit set; data bytes are 0x00-0x7F.
			return (current & 0x80) == 0x80;
		}

        /// <summary>
        /// Raise the PacketReceived event.
        /// </summary>
        /// <param name="message">Firmata message received.</param>
        private void OnPacketReceived(FirmataMessage message)
        {
            // Runs on the monitor task, so subscribers execute on that thread.
            if (PacketReceived != null)
                PacketReceived(this, new FirmataEventArgs(message));
        }

        private void LogInfo(string info)
        {
            Arduino.Logger.LogInfo("SerialListener", info);
        }

        private void LogInfo(string format, params object[] objects)
        {
            Arduino.Logger.LogInfo("SerialListener", string.Format(format, objects));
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

            if (disposing)
            {
                Stop();
                _disposed = true;
            }
        }

        ~SerialListener()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
	}
}
