using System;
using System.IO;

namespace VirtualPanel_II
{
    static class clsTestingEngine
    {
        private static bool m_bTestThreadActive = false;
        private static bool m_bTurnCompressorOnSignal = false;
        private static bool m_bTurnCompressorOffSignal = false;
        private static bool m_bDoLogging = false;
        private static string m_strLoggingFileName = "VP_LOG.csv";
        private static FileInfo m_fiLoggingFile;
        private static string m_strLoggingDir = @"C:\";
        private static int m_iLoggingInterval = 15;  //In units of seconds, so roughly ever quarter so

        public static event MessageEventHandler Message;
        public delegate void MessageEventHandler(object sender, clsMessageEventArgs e);
        public static event CompressorStatusEventHandler CompressorStatus;
        public delegate void CompressorStatusEventHandler(object sender, clsCompressorStatus e);
        public static event ControlButtonsEnableStateHandler ControlButtonsEnableState;
        public delegate void ControlButtonsEnableStateHandler(object sender, bool state);
        public static event GeneralEventHandler ResetUrgency;
        public delegate void GeneralEventHandler(object sender);
        public static event GeneralEventHandler TestLoopEnded;
        public static event GeneralEventHandler TestLoopStarted;
        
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
                if (value)
                {
                    m_strLoggingFileName = string.Format("VP_LOG_{0:yyMMddHHmmss}.csv", DateTime.Now);
                    m_fiLoggingFile = null;
                    m_bDoLogging = true;
                }
                else
                {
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

        public static void main(object threadData)
        {
            clsComms pressureController = null;
            GiveFeedback("Entered Testing Thread", MessageUrgency.General);
            clsConnectionInformation theConnectionInformation = (clsConnectionInformation)threadData;
            try
            {
                System.Diagnostics.Stopwatch theWatch = new System.Diagnostics.Stopwatch();
                theWatch.Start();
                GiveFeedback("Attempting a connection", MessageUrgency.General);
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
                        bool bStatusRead = pressureController.GetCompressorInfo(ref theCompressorStatus, theConnectionInformation.ID);

                        //Set urgency as appropriate
                        if (bStatusRead)
                        {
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

                        pressureController.Disconnect();

                        //If we should log in this iteration (because an interval passed), log
                        i++;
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

                    while (theWatch.ElapsedMilliseconds < 500)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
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

        private static void DecideMessageFromStatusData(clsCompressorStatus currentStatus)
        {
            //Do errors first
            if (0 > currentStatus.Alarms)
            {
                string strMessage = "";
                double var = 0;

                var = currentStatus.Alarms;
                if (-2147483648 >= var)
                {
                    strMessage += "Idle Motor Current High, ";
                    var -= -2147483648;
                }
                if (-1073741824 >= var)
                {
                    strMessage += "Inverter Comm Loss, ";
                    var -= -1073741824;
                }
                if (-536870912 >= var)
                {
                    strMessage += "Driver Comm Loss, ";
                    var -= -536870912;
                }
                if (-268435456 >= var)
                {
                    strMessage += "Motor Current High, ";
                    var -= -268435456;
                }
                if (-134217728 >= var)
                {
                    strMessage += "Motor Current Sensor, ";
                    var -= -134217728;
                }
                if (-67108864 >= var)
                {
                    strMessage += "Low Pressure Sensor, ";
                    var -= -67108864;
                }
                if (-33554432 >= var)
                {
                    strMessage += "High Pressure Sensor, ";
                    var -= -33554432;
                }
                if (-16777216 >= var)
                {
                    strMessage += "Oil Sensor, ";
                    var -= -16777216;
                }
                if (-8388608 >= var)
                {
                    strMessage += "Helium Sensor, ";
                    var -= -8388608;
                }
                if (-4194304 >= var)
                {
                    strMessage += "Coolant Out Sensor, ";
                    var -= -4194304;
                }
                if (-2097152 >= var)
                {
                    strMessage += "Coolant In Sensor, ";
                    var -= -2097152;
                }
                if (-1048576 >= var)
                {
                    strMessage += "Cold Head Stall, ";
                    var -= -1048576;
                }
                if (-524288 >= var)
                {
                    strMessage += "Cold Head Stall, ";
                    var -= -524288;
                }
                if (-262144 >= var)
                {
                    strMessage += "Static Pressure Low, ";
                    var -= -262144;
                }
                if (-131072 >= var)
                {
                    strMessage += "Static Pressure High, ";
                    var -= -131072;
                }
                if (-65536 >= var)
                {
                    strMessage += "Power Supply Error, ";
                    var -= -65536;
                }
                if (-32768 >= var)
                {
                    strMessage += "Three Phase Error, ";
                    var -= -32768;
                }
                if (-16384 >= var)
                {
                    strMessage += "Motor Current Low, ";
                    var -= -16384;
                }
                if (-8192 >= var)
                {
                    strMessage += "Delta Pressure Low, ";
                    var -= -8192;
                }
                if (-4096 >= var)
                {
                    strMessage += "Delta Pressure High, ";
                    var -= -4096;
                }
                if (-2048 >= var)
                {
                    strMessage += "High Pressure Low, ";
                    var -= -2048;
                }
                if (-1024 >= var)
                {
                    strMessage += "High Pressure High, ";
                    var -= -1024;
                }
                if (-512 >= var)
                {
                    strMessage += "Low Pressure Low, ";
                    var -= -512;
                }
                if (-256 >= var)
                {
                    strMessage += "Low Pressure High, ";
                    var -= -256;
                }
                if (-128 >= var)
                {
                    strMessage += "Helium Low, ";
                    var -= -128;
                }
                if (-64 >= var)
                {
                    strMessage += "Helium High, ";
                    var -= -64;
                }
                if (-32 >= var)
                {
                    strMessage += "Oil Low, ";
                    var -= -32;
                }
                if (-16 >= var)
                {
                    strMessage += "Oil High, ";
                    var -= -16;
                }
                if (-8 >= var)
                {
                    strMessage += "Coolant Out Low, ";
                    var -= -8;
                }
                if (-4 >= var)
                {
                    strMessage += "Coolant Out High, ";
                    var -= -4;
                }
                if (-2 >= var)
                {
                    strMessage += "Coolant In Low, ";
                    var -= -2;
                }
                if (-1 >= var)
                {
                    strMessage += "Coolant In High, ";
                    var -= -1;
                }
                //Get rid of the trailing comma and space
                if (strMessage.Length > 2)
                {
                    strMessage = strMessage.Substring(0, strMessage.Length - 2);
                }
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
                double var = 0;
                var = currentStatus.Warnings;
                if (-2147483648 >= var)
                {
                    strMessage += "Idle Motor Current High, ";
                    var -= -2147483648;
                }
                if (-1073741824 >= var)
                {
                    strMessage += "Inverter Comm Loss, ";
                    var -= -1073741824;
                }
                if (-536870912 >= var)
                {
                    strMessage += "Driver Comm Loss, ";
                    var -= -536870912;
                }
                if (-268435456 >= var)
                {
                    strMessage += "Motor Current High, ";
                    var -= -268435456;
                }
                if (-134217728 >= var)
                {
                    strMessage += "Motor Current Sensor, ";
                    var -= -134217728;
                }
                if (-67108864 >= var)
                {
                    strMessage += "Low Pressure Sensor, ";
                    var -= -67108864;
                }
                if (-33554432 >= var)
                {
                    strMessage += "High Pressure Sensor, ";
                    var -= -33554432;
                }
                if (-16777216 >= var)
                {
                    strMessage += "Oil Sensor, ";
                    var -= -16777216;
                }
                if (-8388608 >= var)
                {
                    strMessage += "Helium Sensor, ";
                    var -= -8388608;
                }
                if (-4194304 >= var)
                {
                    strMessage += "Coolant Out Sensor, ";
                    var -= -4194304;
                }
                if (-2097152 >= var)
                {
                    strMessage += "Coolant In Sensor, ";
                    var -= -2097152;
                }
                if (-1048576 >= var)
                {
                    strMessage += "Cold Head Stall, ";
                    var -= -1048576;
                }
                if (-524288 >= var)
                {
                    strMessage += "Cold Head Stall, ";
                    var -= -524288;
                }
                if (-262144 >= var)
                {
                    strMessage += "Static Pressure Low, ";
                    var -= -262144;
                }
                if (-131072 >= var)
                {
                    strMessage += "Static Pressure High, ";
                    var -= -131072;
                }
                if (-65536 >= var)
                {
                    strMessage += "Power Supply Error, ";
                    var -= -65536;
                }
                if (-32768 >= var)
                {
                    strMessage += "Three Phase Error, ";
                    var -= -32768;
                }
                if (-16384 >= var)
                {
                    strMessage += "Motor Current Low, ";
                    var -= -16384;
                }
                if (-8192 >= var)
                {
                    strMessage += "Delta Pressure Low, ";
                    var -= -8192;
                }
                if (-4096 >= var)
                {
                    strMessage += "Delta Pressure High, ";
                    var -= -4096;
                }
                if (-2048 >= var)
                {
                    strMessage += "High Pressure Low, ";
                    var -= -2048;
                }
                if (-1024 >= var)
                {
                    strMessage += "High Pressure High, ";
                    var -= -1024;
                }
                if (-512 >= var)
                {
                    strMessage += "Low Pressure Low, ";
                    var -= -512;
                }
                if (-256 >= var)
                {
                    strMessage += "Low Pressure High, ";
                    var -= -256;
                }
                if (-128 >= var)
                {
                    strMessage += "Helium Low, ";
                    var -= -128;
                }
                if (-64 >= var)
                {
                    strMessage += "Helium High, ";
                    var -= -64;
                }
                if (-32 >= var)
                {
                    strMessage += "Oil Low, ";
                    var -= -32;
                }
                if (-16 >= var)
                {
                    strMessage += "Oil High, ";
                    var -= -16;
                }
                if (-8 >= var)
                {
                    strMessage += "Coolant Out Low, ";
                    var -= -8;
                }
                if (-4 >= var)
                {
                    strMessage += "Coolant Out High, ";
                    var -= -4;
                }
                if (-2 >= var)
                {
                    strMessage += "Coolant In Low, ";
                    var -= -2;
                }
                if (-1 >= var)
                {
                    strMessage += "Coolant In High, ";
                    var -= -1;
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
