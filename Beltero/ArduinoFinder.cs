/*
 * Probes each serial port name the system reports, in parallel, for a Firmata board. Each probe
 * opens its port at 57600 baud, sends a protocol version request and turns any reply into a
 * PortReport. One collector task walks the probe tasks in list order and adds each finished result
 * to a shared list under a lock. GetPortList busy-waits for the collector or a timeout, cancels
 * the shared token on timeout, and returns a snapshot of the list. Probes, collector and Dispose
 * share one token, so cancelling it ends the wait of each probe still waiting for a reply.
 */
namespace Beltero
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    #endregion

    internal class ArduinoFinder : IDisposable
    {
        /// <summary>
        /// Shared by every probe and the collector. Dispose sets it to null, so the finder is used
        /// for one GetPortList call before it is disposed.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The collector fills this list and GetPortList reads it from another thread, so every
        /// access locks on the list itself.
        /// </summary>
        private readonly List<PortReport> _portReport = new List<PortReport>();

        private Task _waitTask;

        private bool _disposed;

        /// <summary>
        /// Probing starts as soon as the finder is built, and GetPortList only waits for it. With
        /// no port names the task list is empty and the collector returns at once.
        /// </summary>
        public ArduinoFinder()
        {
            var token = _cancellationTokenSource.Token;
            // Each probe uses the token twice: StartNew skips a probe that has not started once
            // the token is cancelled, and QueryPort checks the token while it waits for a reply.
            var taskList = SerialPort.GetPortNames().Select(portName => Task<PortReport>.Factory.StartNew(() => QueryPort(portName, token), token)).ToList();

            // The probe list is passed as the state object, and WaitForResults casts it back.
            _waitTask = Task.Factory.StartNew(WaitForResults,
                                              taskList,
                                              _cancellationTokenSource.Token);      

        }

        private void WaitForResults(object tasks)
        {
            // A state of any other type ends the collector at once with no results.
            var innerTasks = tasks as List<Task<PortReport>>;
            if(innerTasks == null)
                return;

            Arduino.Logger.LogInfo("ArduinoFinder", string.Format("Waiting for task results for {0} tasks.", innerTasks.Count));

            // Only the head of the list is examined, so results arrive in port order and a slow
            // first probe delays later ones. The loop spins without sleeping while the head is
            // still running.
            while (innerTasks.Count > 0)
            {
                var t = innerTasks[0];
                // A cancelled or faulted probe is dropped and adds no report.
                if(t.IsCanceled || t.IsFaulted)
                {				
                    Arduino.Logger.LogInfo("ArduinoFinder", "We've cancelled a task. Coolness.");
                    innerTasks.Remove(t);
                    continue;
                }

                if (!t.IsCompleted)
                    continue;

                Arduino.Logger.LogInfo("ArduinoFinder", string.Format("Saving a result- Invalid:{0}", t.Result.Invalid));
                // The lock covers only the Add, so GetPortList can take its snapshot between adds.
                lock (_portReport)
                    _portReport.Add(t.Result);
                innerTasks.Remove(t);
            }
        }

        /// <summary>
        /// Spins for up to the timeout. On timeout it cancels every probe and returns whatever has
        /// been gathered so far. The returned list is a copy, so later results do not change it.
        /// </summary>
        public List<PortReport> GetPortList(TimeSpan timeout)
        {
            Arduino.Logger.LogInfo("ArduinoFinder", "Getting port list.");

            var timeRequested = DateTime.Now;
            // Spins without sleeping. With a 5 second timeout, the loop ends 5 seconds after the
            // call unless the collector finishes first.
            while (_waitTask.Status != TaskStatus.RanToCompletion && DateTime.Now < timeRequested.Add(timeout))
            {
            }
            if (_waitTask.Status != TaskStatus.RanToCompletion)
            {
                Arduino.Logger.LogInfo("ArduinoFinder", "Timed out waiting for port list. Cancelling listeners.");
                // Cancelling makes probes still waiting in QueryPort stop and return, so their
                // results can reach the list after this method has returned.
                _cancellationTokenSource.Cancel();
            }
            else
            {
                Arduino.Logger.LogInfo("ArduinoFinder", "Port list received successfully.");
            }

            Arduino.Logger.LogInfo("ArduinoFinder", "Done waiting for port list.");
            lock (_portReport)
                return _portReport.ToList();

        }

        private static PortReport QueryPort(string portName, CancellationToken token)
        {
            Arduino.Logger.LogInfo("ArduinoFinder", "Querying " + portName);

            PortReport portReport = null;
            SerialPort port = null;

            const int defaultBaudRate = 57600;

            try
            {
                // The report is built before the port opens. A port that fails to open, or gives
                // no matching reply, still yields this report holding only its name.
                portReport = new PortReport(portName);

                port = new SerialPort(portName, defaultBaudRate);
                var request = FirmataRequestMessageFormatter.GenerateProtocolVersionRequest();

                port.Open();
                port.Write(request, 0, request.Length);

                Arduino.Logger.LogInfo("ArduinoFinder", "Message is sent. We're waiting.");

                // Spins until six bytes are buffered or the token is cancelled. There is no
                // timeout here, so a silent port keeps its probe running until cancellation.
                while (!token.IsCancellationRequested && port.BytesToRead < 6)
                {
                }
                Arduino.Logger.LogInfo("ArduinoFinder", "The wait is over.");
                if (port.BytesToRead < 6)
                {
                    Arduino.Logger.LogInfo("ArduinoFinder", "Looks like no bytes, so must have been cancelled.");
                }
                else
                {
                    // We have at least our 6 required bytes in the buffer.
                    if (port.ReadByte() == (byte) ResponseMessageType.SysexStart
                        && port.ReadByte() == (byte) ResponseMessageType.ProtocolVersion)
                    {
                        // If either header byte fails to match, the name-only report is kept.
                        // Otherwise the next two bytes are the versions: a reply whose third and
                        // fourth bytes are 02 and 05 gives 2 and 5.
                        var major = port.ReadByte();
                        var minor = port.ReadByte();

                        var sb = new StringBuilder();
                        // Reads only bytes already buffered, so name bytes still in transit are
                        // left out. F7 bytes are skipped, and only letters, digits, whitespace and
                        // punctuation are kept.
                        while (port.BytesToRead > 0)
                        {
                            var mybyte = (byte) port.ReadByte();
                            if (mybyte == 0xF7)
                            {
                                continue;
                            }

                            if (char.IsLetterOrDigit((char) mybyte) || char.IsWhiteSpace((char) mybyte) ||
                                char.IsPunctuation((char) mybyte))
                                sb.Append((char) mybyte);
                        }

                        // Replaces the name-only report. Trim drops whitespace at both ends of the
                        // name.
                        portReport = new PortReport(portName, major, minor, sb.ToString().Trim());
                        Arduino.Logger.LogInfo("ArduinoFinder", "PortReport: " + portReport);
                    }

                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the report built so far is returned.
                Arduino.Logger.LogInfo("ArduinoFinder", string.Format("[{0}] Exception: {1}", portName, ex));
            }
            finally
            {
                // An open port is closed, and one that never opened is disposed.
                if (port != null)
                {
                    if (port.IsOpen)
                    {
                        port.Close();
                    }
                        else
                    {
                        port.Dispose();
                    }
                }
            }

            if (portReport != null)
            {
                Arduino.Logger.LogInfo("ArduinoFinder", string.Format("PortReport: {0} {1} {2}.{3}", portReport.Invalid, portReport.PortName, portReport.FirmataMajorVersion, portReport.FirmataMinorVersion));
            }
            else
            {
                Arduino.Logger.LogInfo("ArduinoFinder", "portReport is null");
            }

            // This is null only if building the name-only report threw.
            return portReport;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		/// <summary>
		/// Cancelling comes first so the probes stop waiting. Then the method spins until the
		/// collector ends, and only after that releases the token, clears the results and disposes
		/// the task.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
            if(_disposed)
                return;

			if (disposing)
			{
                // Cancel tasks if they haven't finished running
                  if (!_cancellationTokenSource.Token.IsCancellationRequested)
                  {
                      _cancellationTokenSource.Cancel();
                  }

                // Wait for tasks
                while (!_waitTask.IsCanceled && !_waitTask.IsCompleted && !_waitTask.IsFaulted)
                {
                    
                }

                // Disposing cancellation token
                _cancellationTokenSource.Dispose();
			    _cancellationTokenSource = null;

                // Emptying buffer	
                _portReport.Clear();

                // Releasing wait task
                _waitTask.Dispose();
                _waitTask = null;

                _disposed = true;
			}
		}

		/// <summary>
		/// Dispose(false) does nothing, since each cleanup step sits inside the disposing branch.
		/// </summary>
		~ArduinoFinder()
		{
			// Do not re-create Dispose clean-up code here.
			// Calling Dispose(false) is optimal in terms of
			// readability and maintainability.
			Dispose(false);
		}
	}
}
