namespace Basic_Beltero_Sample
{
    using System;
    using System.Globalization;
    using System.Threading;

    using Beltero;

    using Message = Beltero.Message;

    /// <summary>
    /// This sample shows basic Beltero usage.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// This is the rate at which the serial port is opened and the Firmata
        /// protocol operates.
        /// </summary>
        private const int BAUD_RATE = 57600;

        /// <summary>
        /// This is the main method on which the sample operates
        /// </summary>
        private static void Main()
        {
            ShowDemoIntro("-- AutoDetectAndConnect Demo --");
            string arduinoPort = AutoDetectAndConnect();
            // The pause comes before the check so the detection result stays visible even when the
            // program is about to exit.
            WaitForEnter();

            // Every later demo needs a port name, so there is nothing left to run without one.
            if (string.IsNullOrEmpty(arduinoPort))
            {
                // no Arduino was detect - bail out.
                return;
            }

            ShowDemoIntro("-- RequestFirmataProtocolVersion Demo --");
            RequestFirmataProtocolVersion(arduinoPort);
            WaitForEnter();

            ShowDemoIntro("-- FlashDigitalPin13 Demo --");
            FlashDigitalPin13(arduinoPort);
            WaitForEnter();

            ShowDemoIntro("-- ServoControl Demo --");
            DemonstrateServo(arduinoPort);
            WaitForEnter();
        }

        /// <summary>
        /// Demonstrates use of the Arduino class to automatically locate the COM port that
        /// connects to an Arduino device. Returns the name of the port to use.
        /// </summary>
        /// <returns>A <see cref="string"/> containing the port name.</returns>
        private static string AutoDetectAndConnect()
        {
            string port = string.Empty;

            try
            {
                // The instance is only used to find and test the port; it is disposed here so
                // later demos can open the same port by name.
                using (Arduino arduino = new Arduino())
                {
                    // The port name is read before Connect, so it is returned even when the
                    // connection attempt reports unsuccessful.
                    port = arduino.PortName;
                    Console.WriteLine("Found Arduino at {0}.", port);
                    arduino.Connect();
                    Console.Write(
                        "Attempt to connect to Arduino was {0}.{1}",
                        arduino.IsConnected ? "successful" : "unsuccessful",
                        Environment.NewLine);
                }
            }
            catch (NotSupportedException nse)
            {
                Console.WriteLine("Our attempt to identify a connected Arduino failed." +
                                  Environment.NewLine +
                                 nse.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "An unexpected exception was encountered." + Environment.NewLine + ex);
                // Clearing the port here makes Main stop after this demo, even if a port name was
                // found before the failure.
                port = string.Empty;
            }

            // An empty string means no usable board was found.
            return port;
        }

        /// <summary>
        /// Demonstrates the use of the Arduino class and the GenerateProtocolVersionRequest()
        /// method of the FirmataRequestMessageFormatter.
        /// </summary>
        /// <param name="portName">
        /// The serial port name (e.g., "COM1") to open for communications.
        /// </param>
        private static void RequestFirmataProtocolVersion(string portName)
        {
            try
            {
                // Each demo opens its own connection and disposes it on exit, so only one instance
                // holds the port at a time.
                using (Arduino arduino = new Arduino(portName, BAUD_RATE, true))
                {
                    // The failure is reported and the demo returns without posting anything; the
                    // using block still disposes the instance.
                    if (!arduino.IsConnected)
                    {
                        Console.WriteLine("The connection to the Arduino failed.");
                        return;
                    }

                    Console.WriteLine("Connected to the Arduino successfully.");

                    // The handler is attached before the request is posted so a fast reply is not
                    // missed.
                    arduino.FirmataVersionReportReceived += (sender, e) =>
                    {
                        // A report of any other type is ignored.
                        Message.FirmataVersionReport r = e.Data as Message.FirmataVersionReport;
                        if (r != null)
                        {
                            Console.WriteLine(
                                "Firmata Version Received: {0}.{1}.", r.MajorVersion, r.MinorVersion);
                        }
                    };

                    byte[] data = FirmataRequestMessageFormatter.GenerateProtocolVersionRequest();
                    Console.WriteLine("Posting Firmata protocol version request.");
                    arduino.Post(data);

                    Console.WriteLine("Waiting for a response.");
                    // Posting does not wait for a reply; the response arrives through the event
                    // handler above, so this pause keeps the connection open long enough for the
                    // report to be printed before disposal.
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "An unexpected exception was encountered." + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Demonstrate one way of using the Arduino class to control the
        /// Arduino digital pin 13 built in LED. For this sample to work, the standard
        /// <a href="http://www.arduino.cc/playground/Code/Firmata">StandardFirmata</a>
        /// must be installed on the Arduino.
        /// </summary>
        /// <param name="portName">
        /// The serial port name (e.g., "COM1") to open for communications.
        /// </param>
        private static void FlashDigitalPin13(string portName)
        {
            try
            {
                // Unlike the other demos, this one does not check IsConnected before posting.
                using (Arduino arduino = new Arduino(portName, BAUD_RATE, true))
                {
                    Console.WriteLine("Connected to the Arduino successfully.");

                    // prepare the pin 13 LED for use
                    arduino.Post(FirmataRequestMessageFormatter.GenerateSetPinModeRequest(
                        pinNumber: 13,
                        mode: PinMode.DigitalOutput));

                    // flash the LED: 10 blinks, 500 ms per blink cycle
                    for (int i = 0; i < 20; i++)
                    {
                        // 0x20 is bit 5 of the port, which corresponds to digital pin 13.
                        int pinBits = i % 2 == 0 ? 0x00 : 0x20;
                        // Only every other post sets the bit, so each 250 ms sleep is half a blink
                        // cycle: 20 iterations give 10 on/off blinks over about 5 seconds, ending
                        // on the "on" write (i = 19 is odd).
                        arduino.Post(FirmataRequestMessageFormatter.GenerateDigitalWriteRequest(1, pinBits));   // pin 13 is in the second group of 8 pins of the Arduino headers
                        Thread.Sleep(250);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "An unexpected exception was encountered." + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Demonstrate the use of the <see cref="FirmataRequestMessageFormatter"/>
        /// to control a servo.
        /// </summary>
        /// <remarks>
        /// Connection should be as follows: Digital Pin 3 -> Yellow (Signal Wire) on the Servo
        ///
        /// Note: A salient feature of the demonstration is that it shows how simple it is to generate
        /// instructions for the Arduino -- all of which are defined under the Firmata protocol.
        /// </remarks>
        /// <param name="portName">
        /// The serial port name (e.g., "COM1") to open for communications.
        /// </param>
        private static void DemonstrateServo(string portName)
        {
            try
            {
                using (Arduino arduino = new Arduino(portName, BAUD_RATE, true))
                {
                    if (!arduino.IsConnected)
                    {
                        Console.WriteLine("The connection to the Arduino failed.");
                        return;
                    }

                    Console.WriteLine("Connected to the Arduino successfully.");

                    // Send the command to configure digital pin 3 as a servo pin
                    // then set the servo's minimum pulse, maximum pulse, and angle
                    // parameters.
                    byte[] data = FirmataRequestMessageFormatter.GenerateSetPinModeRequest(pinNumber: 3, mode: PinMode.Servo);
                    Console.WriteLine("Posting pin mode request.");
                    arduino.Post(data);

                    // The arguments are passed positionally to GenerateServoConfigRequest, so
                    // their meaning depends on that method's parameter order; pin 3 here must
                    // match the pin set to Servo mode above and the pin used for each position
                    // request below.
                    data = FirmataRequestMessageFormatter.GenerateServoConfigRequest(3, 400, 1500, 24);

                     Console.WriteLine("Posting servo config request.");
                     arduino.Post(data);

                    // Demonstrate the servo control by setting it to various positions from 0 to 180 degrees
                    foreach (int angle in new int[] { 0, 90, 179, 90, 0 })
                    {
                        // The angle list stays within 0 to 179 and returns to 0, so the sweep ends
                        // where it started before the pin mode is changed.
                        data = FirmataRequestMessageFormatter.GenerateServoPositionRequest(3, angle);

                        Console.WriteLine(
                            string.Format(CultureInfo.CurrentCulture, "Setting servo position to {0}.", angle));
                        arduino.Post(data);
                        // The one second pause gives the servo time to reach each position before
                        // the next request is posted.
                        Thread.Sleep(1000);
                    }

                    // Put the servo pin in some other mode, such as digital output
                    data = FirmataRequestMessageFormatter.GenerateSetPinModeRequest(3, PinMode.DigitalOutput);
                    Console.WriteLine("Disconnecting servo.");
                    arduino.Post(data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    "An unexpected exception was encountered." + Environment.NewLine + ex);
            }
        }

        /// <summary>
        /// Wait, allowing the user to see the demo output
        /// then continues to next demo after the enter key is pressed.
        /// </summary>
        private static void WaitForEnter()
        {
            Console.WriteLine("Demo complete. Press <enter> to continue.");
            Console.ReadLine();
        }

        /// <summary>
        /// Display information about the demo to the user.
        /// </summary>
        private static void ShowDemoIntro(string intro)
        {
            // The intro is framed by blank lines so that each demo's output stands apart from the
            // one before it.
            Console.WriteLine("{0}{1}{0}", Environment.NewLine, intro);
        }
    }
}
