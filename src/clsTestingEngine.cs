/*
 * Runs a background polling loop that, about every half second, builds a fresh connection to the
 * compressor controller, reads its status, applies any pending on or off request, then disconnects
 * again. Other threads steer it only through shared static fields: TestThreadActive keeps the loop
 * alive, TurnTheCompressorON and TurnTheCompressorOFF leave one-shot requests, and the logging
 * properties choose whether, where and how often readings go to a CSV file. Each successful read
 * becomes one text message through DecideMessageFromStatusData and goes to listeners as
 * CompressorStatus. On the logging interval it is also appended to the file by LogTheData. Every
 * event here is raised with a null sender.
 */
using System;
using System.IO;

namespace VirtualPanel_II
{
    static class clsTestingEngine
    {
        /// <summary>
        /// Read at the top of every pass. Clearing it from another thread lets the current pass
        /// finish and then ends the loop.
        /// </summary>
        private static bool m_bTestThreadActive = false;
        /// <summary>
        /// One-shot requests set by the public methods. They are acted on and cleared only in a
        /// pass that managed to connect, so a request made while the controller is unreachable
        /// waits for the next successful connection.
        /// </summary>
        private static bool m_bTurnCompressorOnSignal = false;
        private static bool m_bTurnCompressorOffSignal = false;
        /// <summary>
        /// Checked only when the pass counter reaches the interval. It can only become true through
        /// DoLogging, which also starts a new file name.
        /// </summary>
        private static bool m_bDoLogging = false;
        /// <summary>
        /// LogFileName returns this default only until DoLogging is first set true, because
        /// enabling logging always replaces it with a timestamped name.
        /// </summary>
        private static string m_strLoggingFileName = "VP_LOG.csv";
        /// <summary>
        /// Null means no file has been started for the current name. The next LogTheData call then
        /// creates the file and writes the header row.
        /// </summary>
        private static FileInfo m_fiLoggingFile;
        /// <summary>
        /// Changed only through LoggingDir, which stores a full path.
        /// </summary>
        private static string m_strLoggingDir = @"C:\";
        /// <summary>
        /// Counted in half-second passes, so the loop checks for logging every value*2 connected
        /// passes.
        /// </summary>
        private static int m_iLoggingInterval = 15;  //In units of seconds, so roughly ever quarter so

        public static event MessageEventHandler Message;
        public delegate void MessageEventHandler(object sender, clsMessageEventArgs e);
        public static event CompressorStatusEventHandler CompressorStatus;
        public delegate void CompressorStatusEventHandler(object sender, clsCompressorStatus e);
        public static event ControlButtonsEnableStateHandler ControlButtonsEnableState;
        public delegate void ControlButtonsEnableStateHandler(object sender, bool state);
        /// <summary>
        /// Raised for readings that show only warnings or a normal state, never for readings with
        /// alarms.
        /// </summary>
        public static event GeneralEventHandler ResetUrgency;
        public delegate void GeneralEventHandler(object sender);
        public static event GeneralEventHandler TestLoopEnded;
        public static event GeneralEventHandler TestLoopStarted;
        
        /// <summary>
        /// main checks this before its first pass, so it must be true before main starts; otherwise
        /// the loop ends at once and TestLoopEnded is raised.
        /// </summary>
        public static bool TestThreadActive
        {
            get { return m_bTestThreadActive; }
            set { m_bTestThreadActive = value; }
        }

        /// <summary>
        /// Creates the filename that we will be using
        /// </summary>
        public static bool DoLogging
        {
            get { return m_bDoLogging; }
            set 
            {
                // Each enable picks a new name stamped to the second from the local clock, even
                // when logging is already on. It also drops the old FileInfo, so the next write
                // starts a fresh file with its own header. Enabling twice within the same second
                // yields the same name, and File.CreateText then overwrites that file.
                if (value)
                {
                    m_strLoggingFileName = string.Format("VP_LOG_{0:yyMMddHHmmss}.csv", DateTime.Now);
                    m_fiLoggingFile = null;
                    m_bDoLogging = true;
                }
                else
                {
                    // Turning logging off leaves the name and FileInfo alone, so LogFileName still
                    // reports the last file.
                    m_bDoLogging = false;
                }
            }
        }

        public static string LogFileName
        {
            get { return m_strLoggingFileName; }
        }

        public static string LoggingDir 
        {
            get { return m_strLoggingDir; }
            set 
            {
                //Create the info (mostly for formating and check access)
                DirectoryInfo diTester = new DirectoryInfo(value);
                // The value is stored as DirectoryInfo's full path, so a relative value is
                // resolved against the process's current directory at the time of setting. If the
                // access check fails, the previous directory stays and only a Warning message is
                // raised; callers cannot assume the new value was taken.
                if (clsHandy.CheckPathWriteAccess(diTester.FullName))
                {
                    m_strLoggingDir = diTester.FullName;
                }
                else
                {
                    GiveFeedback("You don't have write access to that directory.", MessageUrgency.Warning);
                }
            }
        }

        public static int LoggingIntervalInSeconds
        {
            get { return m_iLoggingInterval; }
            set 
            {
                // Only the listed values are accepted. Any other value, including 0 or negatives,
                // is ignored without feedback and the old interval stays. For example, 20 means a
                // log check about every 40 connected passes.
                switch (value)
                {
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 15:
                    case 20:
                    case 30:
                    case 40:   //Testing
                    case 50:   //Testing
                    case 60:
                        m_iLoggingInterval = value;
                        break;

                    default:
                        break;
                }
            }
        }

        #region Main

        /// <summary>
        /// Thread entry point. threadData must be a clsConnectionInformation; the cast sits before
        /// the try, so any other object throws out of main without TestLoopEnded or the exit
        /// message. The whole loop sits inside one try, so any exception ends polling entirely
        /// rather than skipping one pass. main has to be started again to resume.
        /// </summary>
        public static void main(object threadData)
        {
            clsComms pressureController = null;
            GiveFeedback("Entered Testing Thread", MessageUrgency.General);
            clsConnectionInformation theConnectionInformation = (clsConnectionInformation)threadData;
            try
            {
                // Restarted at the top of each pass, so the wait at the bottom measures from the
                // start of that pass.
                System.Diagnostics.Stopwatch theWatch = new System.Diagnostics.Stopwatch();
                theWatch.Start();
                GiveFeedback("Attempting a connection", MessageUrgency.General);
                // Counts connected passes since the last logging check. Passes where the
                // connection fails do not advance it.
                int i = 0;  //Used in logging delay for example
                while (m_bTestThreadActive)
                {
                    theWatch.Restart();

                    //Make the connection
                    if (CONNECTION_TYPE.ETHERNET == theConnectionInformation.ConnectionType)
                    {
                        pressureController = new clsEthernet(theConnectionInformation);
                    }
                    else
                    {
                        if (theConnectionInformation.UseSMDP)
                        {
                            pressureController = new clsSMDP(theConnectionInformation);
                        }
                        else
                        {
                            pressureController = new clsSerialModbus(theConnectionInformation);
                        }
                    }
                    // If Connect returns without throwing but IsConnected is false, the pass skips
                    // reading, requests and logging. It just waits out the half second and tries
                    // again.
                    pressureController.Connect();
                    if (pressureController.IsConnected)
                    {
                        //If we need to turn on or off the buttons, do it
                        if (null != ControlButtonsEnableState)
                        {
                            ControlButtonsEnableState(null, true);
                        }

                        //Let the listeners know the loop is started
                        if (null != TestLoopStarted)
                        {
                            TestLoopStarted(null);
                        }
                        //Get information about the compressor
                        clsCompressorStatus theCompressorStatus = new clsCompressorStatus();
                        // A fresh status object each pass, so a failed read never carries the
                        // previous pass's values forward. The connection information's ID is
                        // passed along with the request.
                        bool bStatusRead = pressureController.GetCompressorInfo(ref theCompressorStatus, theConnectionInformation.ID);

                        //Set urgency as appropriate
                        if (bStatusRead)
                        {
                            // Produces exactly one Message per successful read. Alarms win over
                            // warnings, which win over the plain operating state.
                            DecideMessageFromStatusData(theCompressorStatus);
                        }
                        else
                        {
                            GiveFeedback("The compressor did not answer", MessageUrgency.Warning);
                        }

                        //Can only turn the compressor on or off if we can talk to it
                        if (m_bTurnCompressorOffSignal)
                        {
                            pressureController.DisableCompressor();
                            m_bTurnCompressorOffSignal = false;
                        }
                        if (m_bTurnCompressorOnSignal)
                        {
                            pressureController.EnableCompressor();
                            m_bTurnCompressorOnSignal = false;
                        }

                        //Let listeners know about our new data
                        if (bStatusRead && (null != CompressorStatus))
                        {
                            CompressorStatus(null, theCompressorStatus);
                        }

                        // The link is closed every pass, so each pass reconnects from scratch. If
                        // an earlier call in this pass throws, this line is skipped and the
                        // general catch below tries to disconnect.
                        pressureController.Disconnect();

                        //If we should log in this iteration (because an interval passed), log
                        i++;
                        // With the default 15 s interval, the check fires on the 30th connected
                        // pass, about 15 s at 500 ms a pass. The counter resets even when nothing
                        // is written, so a failed read or logging being off on that pass skips
                        // that row rather than delaying it.
                        if (i >= (m_iLoggingInterval * 2))  //We loop every half second so take double to keep units of seconds
                        {
                            i = 0;
                            if (bStatusRead && m_bDoLogging)
                            {
                                //LOGGING
                                LogTheData(theCompressorStatus);
                            }
                        }
                    }

                    // Waits out the rest of 500 ms since the pass began, sleeping in 1 ms steps. A
                    // pass that already took longer goes straight into the next one.
                    while (theWatch.ElapsedMilliseconds < 500)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
                // Reached only when the loop ended because TestThreadActive was cleared.
                GiveFeedback("Currently no connection", MessageUrgency.General);
                pressureController = null;
            }
            catch (UnauthorizedAccessException)
            {
                GiveFeedback("Another program has control of that port!", MessageUrgency.Warning);

                //Set the connection class variable to null;
                pressureController = null;
            }
            catch (Exception theException)
            {
                GiveFeedback("Error: " + theException.Message, MessageUrgency.Urgent);

                //Close what the failed pass left open (a port that went away may throw again)
                try
                {
                    if (null != pressureController)
                    {
                        pressureController.Disconnect();
                    }
                }
                catch (Exception)
                {
                }
            }

            //Let the listeners know the stuff is ended
            if (null != TestLoopEnded)
            {
                TestLoopEnded(null);
            }

            GiveFeedback("Exiting Testing Thread", MessageUrgency.General);
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Only sets a flag; the command goes out on the next pass that connects. Repeated calls
        /// before then still send it only once.
        /// </summary>
        public static void TurnTheCompressorON()
        {
            m_bTurnCompressorOnSignal = true;
        }

        public static void TurnTheCompressorOFF()
        {
            m_bTurnCompressorOffSignal = true;
        }

        #endregion


        #region Private Methods


        /// <summary>
        /// Events with no subscribers are skipped, so messages raised before any listener attaches
        /// are not delivered.
        /// </summary>
        private static void GiveFeedback(string theMessage, MessageUrgency urgencyLevel)
        {
            if (null != Message)
            {
                Message(null, new clsMessageEventArgs(theMessage, urgencyLevel));
            }
        }

        private static bool MakeConnection(ref clsConnectionInformation connectionData)
        {
            return false;
        }


        /// <summary>
        /// Appends one CSV row per call, opening and closing the file each time so no handle is
        /// held between calls. The first call after logging is enabled creates the file,
        /// overwriting any file of the same name, and writes the header row. The directory is read
        /// only at that point, so changing LoggingDir after the file has started has no effect
        /// until logging is enabled again.
        /// </summary>
        private static void LogTheData(clsCompressorStatus theStatus)
        {
            //Start up a file as needed
            if (null == m_fiLoggingFile)
            {
                m_fiLoggingFile = new FileInfo(string.Format(@"{0}\{1}", m_strLoggingDir, m_strLoggingFileName));
                using (StreamWriter sw = File.CreateText(m_fiLoggingFile.FullName))
                {
                    sw.WriteLine("Time,Low Pressure,High Pressure,Coolant In,Coolant Out,Oil,Helium,Motor Current,State");
                }
            }

            using (StreamWriter sw = File.AppendText(m_fiLoggingFile.FullName))
            {
                //Make a string of the state
                string strState = "Unknown";
                // Same state-to-text mapping as DecideMessageFromStatusData. The default branch
                // supplies the text for any state not listed.
                switch (theStatus.OperatingState)
                {
                    case OperatingState.OSReady_To_Start:
                        strState = "Ready To Start";
                        break;
                    case OperatingState.OSStarting:
                        strState = "Starting";
                        break;
                    case OperatingState.OSRunning_Normally:
                        strState = "Running Normally";
                        break;
                    case OperatingState.OSStopping:
                        strState = "Stopping";
                        break;
                    case OperatingState.OSError_Lockout:
                        strState = "Error Lockout!";
                        break;
                    case OperatingState.OSError:
                        strState = "Error";
                        break;
                    case OperatingState.OSHeType_Cooldown:
                        strState = "Helium Cooldown";
                        break;
                    case OperatingState.OSPower_Related_Error:
                        strState = "Power Related Error";
                        break;
                    case OperatingState.OSRecovering_From_Error:
                        strState = "Recovering From Error";
                        break;
                    case OperatingState.OSRecovered_From_Error:
                        strState = "Recovered From Error";
                        break;
                    default:
                        strState = "Uh oh....";
                        break;
                }
                // Columns follow the header: a local timestamp, seven readings with two decimals,
                // then the state text. A string argument ignores the 0.00 format, so the state is
                // written unchanged. None of the state texts contain commas, which keeps the
                // column count fixed.
                sw.WriteLine("{0:yyyy-MM-dd HH:mm:ss},{1:0.00},{2:0.00},{3:0.00},{4:0.00},{5:0.00},{6:0.00},{7:0.00},{8:0.00}",
                    DateTime.Now,
                    theStatus.LowPressure,
                    theStatus.HighPressure,
                    theStatus.CoolantIn,
                    theStatus.CoolantOut,
                    theStatus.Oil,
                    theStatus.Helium,
                    theStatus.MotorCurrent,
                    strState
                    );
            }
        }

        /// <summary>
        /// Picks one message for a reading. A negative Alarms value is decoded into labels and sent
        /// as Urgent. Otherwise a negative Warnings value is decoded the same way and sent as
        /// Warning. Otherwise the operating state is sent as General. Zero or positive values count
        /// as none.
        /// </summary>
        private static void DecideMessageFromStatusData(clsCompressorStatus currentStatus)
        {
            //Do errors first
            if (0 > currentStatus.Alarms)
            {
                string strMessage = "";
                // Decodes the magnitude greedily from the largest power of two down: each
                // threshold the remainder reaches adds its label and is taken off. For example,
                // -13 matches -8 (remainder -5), -4 (remainder -1) and -1, giving Coolant Out Low,
                // Coolant Out High, Coolant In High. The arithmetic is done in double, so taking
                // off -2147483648 cannot overflow.
                double dRemaining = currentStatus.Alarms;
                if (-2147483648 >= dRemaining)
                {
                    strMessage += "Idle Motor Current High, ";
                    dRemaining -= -2147483648;
                }
                if (-1073741824 >= dRemaining)
                {
                    strMessage += "Inverter Comm Loss, ";
                    dRemaining -= -1073741824;
                }
                if (-536870912 >= dRemaining)
                {
                    strMessage += "Driver Comm Loss, ";
                    dRemaining -= -536870912;
                }
                if (-268435456 >= dRemaining)
                {
                    strMessage += "Motor Current High, ";
                    dRemaining -= -268435456;
                }
                if (-134217728 >= dRemaining)
                {
                    strMessage += "Motor Current Sensor, ";
                    dRemaining -= -134217728;
                }
                if (-67108864 >= dRemaining)
                {
                    strMessage += "Low Pressure Sensor, ";
                    dRemaining -= -67108864;
                }
                if (-33554432 >= dRemaining)
                {
                    strMessage += "High Pressure Sensor, ";
                    dRemaining -= -33554432;
                }
                if (-16777216 >= dRemaining)
                {
                    strMessage += "Oil Sensor, ";
                    dRemaining -= -16777216;
                }
                if (-8388608 >= dRemaining)
                {
                    strMessage += "Helium Sensor, ";
                    dRemaining -= -8388608;
                }
                if (-4194304 >= dRemaining)
                {
                    strMessage += "Coolant Out Sensor, ";
                    dRemaining -= -4194304;
                }
                if (-2097152 >= dRemaining)
                {
                    strMessage += "Coolant In Sensor, ";
                    dRemaining -= -2097152;
                }
                if (-1048576 >= dRemaining)
                {
                    strMessage += "Cold Head Stall, ";
                    dRemaining -= -1048576;
                }
                if (-524288 >= dRemaining)
                {
                    strMessage += "Cold Head Stall, ";
                    dRemaining -= -524288;
                }
                if (-262144 >= dRemaining)
                {
                    strMessage += "Static Pressure Low, ";
                    dRemaining -= -262144;
                }
                if (-131072 >= dRemaining)
                {
                    strMessage += "Static Pressure High, ";
                    dRemaining -= -131072;
                }
                if (-65536 >= dRemaining)
                {
                    strMessage += "Power Supply Error, ";
                    dRemaining -= -65536;
                }
                if (-32768 >= dRemaining)
                {
                    strMessage += "Three Phase Error, ";
                    dRemaining -= -32768;
                }
                if (-16384 >= dRemaining)
                {
                    strMessage += "Motor Current Low, ";
                    dRemaining -= -16384;
                }
                if (-8192 >= dRemaining)
                {
                    strMessage += "Delta Pressure Low, ";
                    dRemaining -= -8192;
                }
                if (-4096 >= dRemaining)
                {
                    strMessage += "Delta Pressure High, ";
                    dRemaining -= -4096;
                }
                if (-2048 >= dRemaining)
                {
                    strMessage += "High Pressure Low, ";
                    dRemaining -= -2048;
                }
                if (-1024 >= dRemaining)
                {
                    strMessage += "High Pressure High, ";
                    dRemaining -= -1024;
                }
                if (-512 >= dRemaining)
                {
                    strMessage += "Low Pressure Low, ";
                    dRemaining -= -512;
                }
                if (-256 >= dRemaining)
                {
                    strMessage += "Low Pressure High, ";
                    dRemaining -= -256;
                }
                if (-128 >= dRemaining)
                {
                    strMessage += "Helium Low, ";
                    dRemaining -= -128;
                }
                if (-64 >= dRemaining)
                {
                    strMessage += "Helium High, ";
                    dRemaining -= -64;
                }
                if (-32 >= dRemaining)
                {
                    strMessage += "Oil Low, ";
                    dRemaining -= -32;
                }
                if (-16 >= dRemaining)
                {
                    strMessage += "Oil High, ";
                    dRemaining -= -16;
                }
                if (-8 >= dRemaining)
                {
                    strMessage += "Coolant Out Low, ";
                    dRemaining -= -8;
                }
                if (-4 >= dRemaining)
                {
                    strMessage += "Coolant Out High, ";
                    dRemaining -= -4;
                }
                if (-2 >= dRemaining)
                {
                    strMessage += "Coolant In Low, ";
                    dRemaining -= -2;
                }
                if (-1 >= dRemaining)
                {
                    strMessage += "Coolant In High, ";
                    dRemaining -= -1;
                }
                //Get rid of the trailing comma and space
                if (strMessage.Length > 2)
                {
                    strMessage = strMessage.Substring(0, strMessage.Length - 2);
                }
                // Unlike the other two branches, no ResetUrgency is raised before this message.
                GiveFeedback(strMessage, MessageUrgency.Urgent);
            }
            else if (0 > currentStatus.Warnings)
            {
                //If we got here we just had a warning, so reset the state of the indicator
                if (null != ResetUrgency)
                {
                    ResetUrgency(null);
                }
                string strMessage = "";
                // Same greedy decoding and the same labels as the alarm branch, applied to the
                // warning value.
                double dRemaining = currentStatus.Warnings;
                if (-2147483648 >= dRemaining)
                {
                    strMessage += "Idle Motor Current High, ";
                    dRemaining -= -2147483648;
                }
                if (-1073741824 >= dRemaining)
                {
                    strMessage += "Inverter Comm Loss, ";
                    dRemaining -= -1073741824;
                }
                if (-536870912 >= dRemaining)
                {
                    strMessage += "Driver Comm Loss, ";
                    dRemaining -= -536870912;
                }
                if (-268435456 >= dRemaining)
                {
                    strMessage += "Motor Current High, ";
                    dRemaining -= -268435456;
                }
                if (-134217728 >= dRemaining)
                {
                    strMessage += "Motor Current Sensor, ";
                    dRemaining -= -134217728;
                }
                if (-67108864 >= dRemaining)
                {
                    strMessage += "Low Pressure Sensor, ";
                    dRemaining -= -67108864;
                }
                if (-33554432 >= dRemaining)
                {
                    strMessage += "High Pressure Sensor, ";
                    dRemaining -= -33554432;
                }
                if (-16777216 >= dRemaining)
                {
                    strMessage += "Oil Sensor, ";
                    dRemaining -= -16777216;
                }
                if (-8388608 >= dRemaining)
                {
                    strMessage += "Helium Sensor, ";
                    dRemaining -= -8388608;
                }
                if (-4194304 >= dRemaining)
                {
                    strMessage += "Coolant Out Sensor, ";
                    dRemaining -= -4194304;
                }
                if (-2097152 >= dRemaining)
                {
                    strMessage += "Coolant In Sensor, ";
                    dRemaining -= -2097152;
                }
                if (-1048576 >= dRemaining)
                {
                    strMessage += "Cold Head Stall, ";
                    dRemaining -= -1048576;
                }
                if (-524288 >= dRemaining)
                {
                    strMessage += "Cold Head Stall, ";
                    dRemaining -= -524288;
                }
                if (-262144 >= dRemaining)
                {
                    strMessage += "Static Pressure Low, ";
                    dRemaining -= -262144;
                }
                if (-131072 >= dRemaining)
                {
                    strMessage += "Static Pressure High, ";
                    dRemaining -= -131072;
                }
                if (-65536 >= dRemaining)
                {
                    strMessage += "Power Supply Error, ";
                    dRemaining -= -65536;
                }
                if (-32768 >= dRemaining)
                {
                    strMessage += "Three Phase Error, ";
                    dRemaining -= -32768;
                }
                if (-16384 >= dRemaining)
                {
                    strMessage += "Motor Current Low, ";
                    dRemaining -= -16384;
                }
                if (-8192 >= dRemaining)
                {
                    strMessage += "Delta Pressure Low, ";
                    dRemaining -= -8192;
                }
                if (-4096 >= dRemaining)
                {
                    strMessage += "Delta Pressure High, ";
                    dRemaining -= -4096;
                }
                if (-2048 >= dRemaining)
                {
                    strMessage += "High Pressure Low, ";
                    dRemaining -= -2048;
                }
                if (-1024 >= dRemaining)
                {
                    strMessage += "High Pressure High, ";
                    dRemaining -= -1024;
                }
                if (-512 >= dRemaining)
                {
                    strMessage += "Low Pressure Low, ";
                    dRemaining -= -512;
                }
                if (-256 >= dRemaining)
                {
                    strMessage += "Low Pressure High, ";
                    dRemaining -= -256;
                }
                if (-128 >= dRemaining)
                {
                    strMessage += "Helium Low, ";
                    dRemaining -= -128;
                }
                if (-64 >= dRemaining)
                {
                    strMessage += "Helium High, ";
                    dRemaining -= -64;
                }
                if (-32 >= dRemaining)
                {
                    strMessage += "Oil Low, ";
                    dRemaining -= -32;
                }
                if (-16 >= dRemaining)
                {
                    strMessage += "Oil High, ";
                    dRemaining -= -16;
                }
                if (-8 >= dRemaining)
                {
                    strMessage += "Coolant Out Low, ";
                    dRemaining -= -8;
                }
                if (-4 >= dRemaining)
                {
                    strMessage += "Coolant Out High, ";
                    dRemaining -= -4;
                }
                if (-2 >= dRemaining)
                {
                    strMessage += "Coolant In Low, ";
                    dRemaining -= -2;
                }
                if (-1 >= dRemaining)
                {
                    strMessage += "Coolant In High, ";
                    dRemaining -= -1;
                }
                //Get rid of the trailing comma and space
                if (strMessage.Length > 2)
                {
                    strMessage = strMessage.Substring(0, strMessage.Length - 2);
                }
                GiveFeedback(strMessage, MessageUrgency.Warning);
            }
            else
            {
                //If we got here we just had a normal condition, so reset the state of the indicator
                if (null != ResetUrgency)
                {
                    ResetUrgency(null);
                }
                //Make a string of the state
                string strState = "";
                // Shown only when there are neither alarms nor warnings.
                switch (currentStatus.OperatingState)
                {
                    case OperatingState.OSReady_To_Start:
                        strState = "Ready To Start";
                        break;
                    case OperatingState.OSStarting:
                        strState = "Starting";
                        break;
                    case OperatingState.OSRunning_Normally:
                        strState = "Running Normally";
                        break;
                    case OperatingState.OSStopping:
                        strState = "Stopping";
                        break;
                    case OperatingState.OSError_Lockout:
                        strState = "Error Lockout!";
                        break;
                    case OperatingState.OSError:
                        strState = "Error";
                        break;
                    case OperatingState.OSHeType_Cooldown:
                        strState = "Helium Cooldown";
                        break;
                    case OperatingState.OSPower_Related_Error:
                        strState = "Power Related Error";
                        break;
                    case OperatingState.OSRecovering_From_Error:
                        strState = "Recovering From Error";
                        break;
                    case OperatingState.OSRecovered_From_Error:
                        strState = "Recovered From Error";
                        break;
                    default:
                        strState = "Uh oh....";
                        break;
                }
                GiveFeedback(strState, MessageUrgency.General);
            }

        }

        #endregion
    }
}
