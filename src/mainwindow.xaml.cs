using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using System.Reflection;
using System.IO;
using System.IO.Ports;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region MAIN WINDOW DEFINES

        /// <summary>
        /// These signatures match the methods that re-invoke themselves through Dispatcher.Invoke
        /// and must change with them.
        /// </summary>
        public delegate void GiveUserFeedbackDelegate(string TheMessage, MessageUrgency Urgency);
        public delegate void SetSwitchEnableDelegate(ref ucSwitch theSwitch, bool newValue);
        public delegate void CompressorStatsUpdateDelegate(clsCompressorStatus statusData);

        #endregion

        #region MAIN WINDOW VARIABLES

        // Settings from previous session
        private string m_strXmlDir = System.Reflection.Assembly.GetExecutingAssembly().Location; // Initialize it to something to avoid a compiler warning
        private int m_iLogRate = 15;

        // Common Communications information
        private clsConnectionInformation m_oConnectionData;

        // State of things NOW
        private MessageUrgency m_eDisplayedFeedbackUrgency;

        #endregion

        #region MAIN WINDOW CONSTRUCTORS

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // Load the version from the assembly and use it to set the window title
                Version TheVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                // Only Major.Minor is shown. Build and revision are left out of the title.
                this.Title = "Virtual Panel II " + TheVersion.Major.ToString() + "." + TheVersion.Minor.ToString();

                // Initialize the globals
                m_oConnectionData = new clsConnectionInformation();
                // Default used until RestoreSettingsFromXML loads a saved LoggingDir.
                clsTestingEngine.LoggingDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
            catch (Exception Ex)
            {
                // InitializeComponent runs outside the try, so lblFeedback exists when this
                // reports.
                GiveUserFeedback("MainWindow Constructor Error:" + Ex.Message, MessageUrgency.Urgent);
            }
        }
        #endregion

        #region MAIN WINDOW METHODS

        /// <summary>
        /// The connection is closed before the dialog opens because the dialog runs its own checks
        /// against the port. The On and Off buttons are greyed out until the connection is opened
        /// again.
        /// </summary>
        private void mnuCommSettings_Click(object sender, RoutedEventArgs e)
        {
            // We want to run the test loop in order to get real-time verificaiton of things like Baud rate
            // So, if the loop is currently in progress, we need to stop it. Then we can open the Settings window

            // But first we need to stop test thread that might be running
            if (swCommPort.Value == true)
            {
                this.btnOff.IsEnabled = false;
                this.btnOff.Opacity = 0.3;
                this.btnOn.IsEnabled = false;
                this.btnOn.Opacity = 0.3;

                clsTestingEngine.TestThreadActive = false;  // This will cause it to stop the test loop
                this.swCommPort.Value = false;
            }

            // Display the settings dialog and if the user makes a connection, start the test loop
            wndSettings DlgNewSettings = new wndSettings(this.m_oConnectionData);
            DlgNewSettings.Owner = this;

            // Hook up to be notified when comm settings are changed
            DlgNewSettings.CommSettingsChanged += new wndSettings.CommSettingsChangedHandler(CommSettingsWindow_CommSettingsChanged);

            DlgNewSettings.ShowDialog();
        }

        // When the user changes things with the Comm Settings dialog, we get notified here.
        //  if the baud rate changed, we need to restart the testing engine. The user can do that by toggling the
        //  Open/Close switch but we may want to be proactve and just do it.

        private void CommSettingsWindow_CommSettingsChanged(object sender, clsConnectionInformation commInfo)
        {
            // The object from the dialog replaces the current one. It is what the next test loop
            // start passes to the engine and what gets saved on close.
            this.m_oConnectionData = commInfo;
        }

        /// <summary>
        /// This item is only enabled while the connection is open, so the flag is normally flipped
        /// with a running loop.
        /// </summary>
        private void mnuLoggingOnOff_Click(object sender, RoutedEventArgs e)
        {
            // The user wants to change the logging settings. 
            clsTestingEngine.DoLogging = !clsTestingEngine.DoLogging;

            // Need to setup the menus for the case that the testing engine kills logging
            SetLoggingMenuStates(clsTestingEngine.DoLogging, this.swCommPort.Value);
        }

        private void mnuLogFreqRate_Click(object sender, RoutedEventArgs e)
        {
            // The menu header must be a string of at least two characters. "05 Seconds" gives 5,
            // and "5 Seconds" also gives 5 because trailing whitespace is allowed.
            Int32 IntIntervalInSec;

            // Get the interval from the menu headings. The heading starts with the two digit number of seconds
            if( Int32.TryParse((((MenuItem)(sender)).Header as string).Substring(0,2), out IntIntervalInSec) ) // Get the first two characters and make them into an int
            {
                clsTestingEngine.LoggingIntervalInSeconds = IntIntervalInSec;
            }
            // Runs whether or not the header parsed, so the checks are always re-derived from the
            // engine's current interval.
            setIntervalCheckMark();

            // don't let the annoying Menu Item click event bubble up
            e.Handled = true;
        }

        private void mnuLoggingDir_Click(object sender, RoutedEventArgs e)
        {
            // The dialog comes from WinForms. The using block disposes it after the choice is
            // read.
            using (System.Windows.Forms.FolderBrowserDialog FD = new System.Windows.Forms.FolderBrowserDialog())
            {
                FD.SelectedPath = clsTestingEngine.LoggingDir;
                if (FD.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Changed only on OK. Cancel keeps the previous directory.
                    clsTestingEngine.LoggingDir = FD.SelectedPath;
                }
            }
        }

        private void swCommPort_Toggled(object sender, EventArgs e)
        {
            // Update the label
            try
            {
                this.lblOpenClose.Content = this.swCommPort.Value ? "Connection Open" : "Connection Closed";

                // The test loop is a free-running infinite loop with a bunch of incremental state machines that run until allowed Errors are exceeded
                this.mnuLoggingOnOff.IsEnabled = this.swCommPort.Value;

                if (this.swCommPort.Value == true)
                {
                    this.btnOff.IsEnabled = true;
                    this.btnOff.Opacity = 1;
                    this.btnOn.IsEnabled = true;
                    this.btnOn.Opacity = 1;

                    // Each handler is removed before it is added, so opening the connection
                    // repeatedly never stacks duplicate handlers. Removing a handler that is not
                    // attached does nothing.
                    clsTestingEngine.Message -= clsTestingEngine_Message;
                    clsTestingEngine.Message += new VirtualPanel_II.clsTestingEngine.MessageEventHandler(clsTestingEngine_Message);
                    clsTestingEngine.ResetUrgency -= clsTestingEngine_ResetUrgency;
                    clsTestingEngine.ResetUrgency += new VirtualPanel_II.clsTestingEngine.GeneralEventHandler(clsTestingEngine_ResetUrgency);
                    clsTestingEngine.CompressorStatus -= this.ClsTestingEngine_CompressorStatus;
                    clsTestingEngine.CompressorStatus += new VirtualPanel_II.clsTestingEngine.CompressorStatusEventHandler(this.ClsTestingEngine_CompressorStatus);
                    clsTestingEngine.TestLoopEnded -= this.ClsTestingEngine_TestLoopEnded;
                    clsTestingEngine.TestLoopEnded += new VirtualPanel_II.clsTestingEngine.GeneralEventHandler(this.ClsTestingEngine_TestLoopEnded);
                    // All switches and buttons will eventually have their disabled state controlled by the test engine
                    clsTestingEngine.ControlButtonsEnableState -= this.ClsTestingEngine_ControlButtonsEnableState;
                    clsTestingEngine.ControlButtonsEnableState += new VirtualPanel_II.clsTestingEngine.ControlButtonsEnableStateHandler(this.ClsTestingEngine_ControlButtonsEnableState);

                    // Start the test loop
                    clsTestingEngine.TestThreadActive = true;
                    try
                    {
                        // The loop runs on a thread-pool thread and gets this connection object as
                        // its state. Its events therefore arrive off the UI thread, which is why
                        // the feedback, status and switch methods check the dispatcher.
                        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(clsTestingEngine.main), this.m_oConnectionData);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        this.swCommPort.Value = false;
                    }
                }
                else
                {
                    // This will cause it to stop the test loop so the Settings dialog can again startup
                    this.btnOff.IsEnabled = false;
                    this.btnOff.Opacity = 0.3;
                    this.btnOn.IsEnabled = false;
                    this.btnOn.Opacity = 0.3;

                    // Stops the loop so the Settings dialog can open the port again.
                    clsTestingEngine.TestThreadActive = false;
                    this.swCommPort.Value = false;
                }

                // Adjust our logging menu stuff
                SetLoggingMenuStates(clsTestingEngine.DoLogging, this.swCommPort.Value);
            }
            catch (Exception Ex)
            {
                // Don't allow exceptions to leave this event handler. We can't shutdown the main window from here

                GiveUserFeedback("swCommPort_Toggled Error: " + Ex.Message, MessageUrgency.Urgent);
            }
        }

        private void btnOn_SwitchStateChanged(object sender, EventArgs e)
        {
            // The "TestingEngine" class handles the state of this push button so
            // the event handlers just convert that into requests of the test
            // engine rather than just toggling a state variable.
            clsTestingEngine.TurnTheCompressorON();
        }

        private void btnOff_SwitchStateChanged(object sender, EventArgs e)
        {
            clsTestingEngine.TurnTheCompressorOFF();
        }

        private void ClsTestingEngine_ControlButtonsEnableState(object sender, bool state)
        {
        }

        /// <summary>
        /// Raised from the worker thread. SetSwitchEnable handles the move to the UI thread.
        /// </summary>
        private void ClsTestingEngine_TestLoopEnded(object sender)
        {
            SetSwitchEnable(ref this.swCommPort, false);
        }

        private void ClsTestingEngine_CompressorStatus(object sender, VirtualPanel_II.clsCompressorStatus e)
        {
            CompressorStatsUpdate(e);
        }

        private void clsTestingEngine_ResetUrgency(object sender)
        {
            ResetFeedback();
        }

        private void clsTestingEngine_Message(object sender, clsMessageEventArgs e)
        {
            GiveUserFeedback(e.Message, e.Urgency);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The loop is told to stop before the settings are written, so the save sees the final
            // connection data.
            clsTestingEngine.TestThreadActive = false;
            SaveSettingsToXML();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Load the settings saved in the last session
            RestoreSettingsFromXML();
            // Raised after the settings are restored, so the dialog opens with the connection data
            // loaded from the file.
            mnuCommSettings.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
        }

        /// <summary>
        /// Can be called from the test engine's worker thread. It then re-invokes itself
        /// synchronously on the UI thread, so the caller blocks until the label is updated. A
        /// message replaces the displayed one only if its urgency ranks higher in the enum order,
        /// or if a General message is showing. A second Warning therefore does not replace a
        /// Warning already shown, and only ResetFeedback lowers the level.
        /// </summary>
        public void GiveUserFeedback(string TheMessage, MessageUrgency Urgency)
        {
            if (!this.lblFeedback.Dispatcher.CheckAccess())
            {
                var d = new GiveUserFeedbackDelegate(GiveUserFeedback);
                lblFeedback.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Normal, new object[] { TheMessage, Urgency });
                return;
            }
            Color TheBackColor;
            Color TheForeColor;

            switch (Urgency)
            {
                case MessageUrgency.Warning:
                    TheBackColor = System.Windows.Media.Colors.Yellow;
                    TheForeColor = System.Windows.Media.Colors.Black;
                    break;
                case MessageUrgency.Urgent:
                    TheBackColor = System.Windows.Media.Colors.Red;
                    TheForeColor = System.Windows.Media.Colors.Black;
                    break;
                default:
                    TheBackColor = System.Windows.Media.Colors.Transparent;
                    TheForeColor = System.Windows.Media.Colors.WhiteSmoke;
                    break;
            }
 
            // Only take action if the new Urgency is more than what is displayed
            if (m_eDisplayedFeedbackUrgency < Urgency || (m_eDisplayedFeedbackUrgency == MessageUrgency.General))
            {
                // Set the Message 
                this.lblFeedback.Background = new System.Windows.Media.SolidColorBrush(TheBackColor);
                this.lblFeedback.Foreground = new System.Windows.Media.SolidColorBrush(TheForeColor);
                this.lblFeedback.Text = TheMessage;

                // Record that this feedback was displayed
                m_eDisplayedFeedbackUrgency = Urgency;
            }
        }

        /// <summary>
        /// The displayed urgency is set to General before the call so the blank message always
        /// passes the urgency filter in GiveUserFeedback. Without this, a displayed Urgent message
        /// would reject the General one and never clear.
        /// </summary>
        public void ResetFeedback()
        {
            // Easy. Just display a General message
            this.m_eDisplayedFeedbackUrgency = MessageUrgency.General;
            // An empty General message paints the banner transparent, which clears it.
            GiveUserFeedback("", MessageUrgency.General);
        }

        /// <summary>
        /// Re-invokes itself on the UI thread when the status comes from the worker thread. Each
        /// call resets every gauge range before setting values, so a scale change takes effect on
        /// the next status.
        /// </summary>
        public void CompressorStatsUpdate(clsCompressorStatus statusData)
        {
            if (!this.ucgPressures.Dispatcher.CheckAccess())
            {
                var d = new CompressorStatsUpdateDelegate(CompressorStatsUpdate);
                this.ucgPressures.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Normal, new object[] { statusData });
                return;
            }

            // The gauge control has a nifty color banding feature that tries to use a lighter coloring on
            // on the inner band of a gauge. This gives a sense of "yeah, we're red *now*, but later on we will be back in the green".
            // However, if the control gets a Max value of 60 and displays 45, it will will red-> lightred -> red  as you move from
            // 0 to 45. But, we want it to stay in the red band.

            // So we need to both adjust the control Min and Max and the setup of the color bands to do this.

            switch (statusData.PressureScale)
            {
                case 1:
                    this.ucgPressures.RangeMax = 28f;
                    this.ucgPressures.RangeMin = 0f;
                    break;
                case 2:
                    this.ucgPressures.RangeMax = 2800f;
                    this.ucgPressures.RangeMin = 0f;
                    break;
                default:
                    this.ucgPressures.RangeMax = 400f;
                    this.ucgPressures.RangeMin = 0f;
                    break;
            }

            switch (statusData.TempScale)
            {
                case 1:
                    this.thermCoolantIn.RangeMax = 94f;
                    this.thermCoolantIn.RangeMin = -18f;
                    this.thermCoolantOut.RangeMax = 94f;
                    this.thermCoolantOut.RangeMin = -18f;
                    this.thermOil.RangeMax = 94f;
                    this.thermOil.RangeMin = -18f;
                    this.thermHelium.RangeMax = 94f;
                    this.thermHelium.RangeMin = -18;
                    break;
                case 2:
                    this.thermCoolantIn.RangeMax = 367f;
                    this.thermCoolantIn.RangeMin = 255f;
                    this.thermCoolantOut.RangeMax = 367f;
                    this.thermCoolantOut.RangeMin = 255f;
                    this.thermOil.RangeMax = 367f;
                    this.thermOil.RangeMin = 255f;
                    this.thermHelium.RangeMax = 367f;
                    this.thermHelium.RangeMin = 255f;
                    break;
                default:
                    this.thermCoolantIn.RangeMax = 200f;
                    this.thermCoolantIn.RangeMin = 0f;
                    this.thermCoolantOut.RangeMax = 200f;
                    this.thermCoolantOut.RangeMin = 0f;
                    this.thermOil.RangeMax = 200f;
                    this.thermOil.RangeMin = 0f;
                    this.thermHelium.RangeMax = 200f;
                    this.thermHelium.RangeMin = 0f;
                    break;
            }

            // The gauges take Single, so the status values are narrowed here.
            this.ucgPressures.Pressures((Single)statusData.LowPressure, (Single)statusData.HighPressure);
            this.thermCoolantIn.CurrentTemp = (Single)statusData.CoolantIn;
            this.thermCoolantOut.CurrentTemp = (Single)statusData.CoolantOut;
            this.thermOil.CurrentTemp = (Single)statusData.Oil;
            this.thermHelium.CurrentTemp = (Single)statusData.Helium;

            // One decimal place, e.g. 12.345 gives "12.3".
            this.lblAmps.Content = string.Format("{0:0.0}", statusData.MotorCurrent);

            // Both lamps are derived from the same status. While starting but not yet running,
            // Running is false, so On and Off are lit together.
            this.btnOn.IsOn = ((OperatingState.OSStarting == statusData.OperatingState) || (statusData.Running == true));
            this.btnOff.IsOn = (statusData.Running == false);
        }

        /// <summary>
        /// Re-invokes itself on the switch's dispatcher when called from a thread other than the UI
        /// thread. The switch travels in the argument array.
        /// </summary>
        public void SetSwitchEnable(ref ucSwitch theSwitch, bool newValue)
        {
            // If this method is called by a thread that is not the UI thread, we need to dispatch this function
            //  so it can be called by the UI thread
            if (!this.lblFeedback.Dispatcher.CheckAccess())
            {
                var d = new SetSwitchEnableDelegate(SetSwitchEnable);
                theSwitch.Dispatcher.Invoke(d, System.Windows.Threading.DispatcherPriority.Normal, new object[] { theSwitch, newValue });
                return;
            }
            theSwitch.Value = newValue;
        }

        /// <summary>
        /// The declaration must be appended before the root element, because RestoreSettingsFromXML
        /// finds the root at child index 1.
        /// </summary>
        private void SaveSettingsToXML()
        {
            // Let's capture the situation that has us running now
            System.Xml.XmlDocument NewXmlDoc = new System.Xml.XmlDocument();

            // Start a doc
            System.Xml.XmlDeclaration Decl = NewXmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            NewXmlDoc.AppendChild(Decl);

            // Create the document element
            System.Xml.XmlElement ThisAppSettings = NewXmlDoc.CreateElement("VirtualPanel_II");
            NewXmlDoc.AppendChild(ThisAppSettings);

            // Write the Version number of this settings file so it can be aged in the future
            SaveVersion(ref NewXmlDoc);

            // Save the comm settings
            SaveCommSettings(ref NewXmlDoc);

            // Generate the appropriate path to the settings file, next to the application if we can write there (see RestoreSettingsFromXML)
            string strWorkingDir = m_strXmlDir + "\\VirtualPanel_II.xml";

            // The file goes to the directory chosen by RestoreSettingsFromXML. Until that runs,
            // m_strXmlDir holds the assembly's file path.
            NewXmlDoc.Save(strWorkingDir );
        }

        /// <summary>
        /// Writes the full version string, so the file records the exact build that saved it.
        /// </summary>
        private void SaveVersion( ref System.Xml.XmlDocument TheXmlDoc)
        {
            // Let's prepare a Version node

            System.Xml.XmlElement NewVersionNode = TheXmlDoc.CreateElement("Version");// Create a new element node.

            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            System.Xml.XmlText TheVersion = TheXmlDoc.CreateTextNode(v.ToString());

            TheXmlDoc.DocumentElement.AppendChild(NewVersionNode);
            NewVersionNode.AppendChild(TheVersion);
        }

        private void SaveCommSettings(ref System.Xml.XmlDocument TheXmlDoc)
        {
            // Generate the XML form the current settings
            System.Xml.XmlElement NewCommSettingsNode = TheXmlDoc.CreateElement("CommSettings");// Create a new element node.
            System.Xml.XmlElement NewCommType = TheXmlDoc.CreateElement("ConnectionType");// Create a new element node.
            System.Xml.XmlElement NewPortNode = TheXmlDoc.CreateElement("Port");// Create a new element node.
            System.Xml.XmlElement NewBaudNode = TheXmlDoc.CreateElement("Baud");// Create a new element node.
            System.Xml.XmlElement NewIPAddressNode = TheXmlDoc.CreateElement("IPAddress");// Create a new element node.
            System.Xml.XmlElement NewIDNode = TheXmlDoc.CreateElement("ID");// Create a new element node.
            System.Xml.XmlElement NewSMDPNode = TheXmlDoc.CreateElement("SMDP");// Create a new element node.
            System.Xml.XmlElement NewLoggingDirNode = TheXmlDoc.CreateElement("LoggingDir");// Create a new element node.
            System.Xml.XmlElement NewLoggingRateNode = TheXmlDoc.CreateElement("LoggingRate");// Create a new element node.

            System.Xml.XmlText TheKindOfConnection = TheXmlDoc.CreateTextNode(this.m_oConnectionData.ConnectionType.ToString());
            System.Xml.XmlText ThePort = TheXmlDoc.CreateTextNode(this.m_oConnectionData.CommPort);
            System.Xml.XmlText TheBaud = TheXmlDoc.CreateTextNode(this.m_oConnectionData.Baud.ToString());
            System.Xml.XmlText TheIPAddress = TheXmlDoc.CreateTextNode(this.m_oConnectionData.IPAddress);
            System.Xml.XmlText TheID = TheXmlDoc.CreateTextNode(this.m_oConnectionData.ID.ToString());
            System.Xml.XmlText UseSMDP = TheXmlDoc.CreateTextNode(this.m_oConnectionData.UseSMDP.ToString());
            System.Xml.XmlText TheLoggingDir = TheXmlDoc.CreateTextNode(clsTestingEngine.LoggingDir );
            System.Xml.XmlText TheLoggingRate = TheXmlDoc.CreateTextNode(clsTestingEngine.LoggingIntervalInSeconds.ToString ());

            // The order of the child elements does not matter to LoadCommSettings, which matches
            // them by name.
            TheXmlDoc.DocumentElement.AppendChild(NewCommSettingsNode);
            NewCommSettingsNode.AppendChild(NewCommType);
            NewCommSettingsNode.AppendChild(NewPortNode);
            NewCommSettingsNode.AppendChild(NewBaudNode);
            NewCommSettingsNode.AppendChild(NewIDNode);
            NewCommSettingsNode.AppendChild(NewIPAddressNode);
            NewCommSettingsNode.AppendChild(NewSMDPNode);
            NewCommSettingsNode.AppendChild(NewLoggingDirNode);
            NewCommSettingsNode.AppendChild(NewLoggingRateNode);

            NewCommType.AppendChild(TheKindOfConnection);
            NewPortNode.AppendChild(ThePort);
            NewBaudNode.AppendChild(TheBaud);
            NewIDNode.AppendChild(TheID);
            NewIPAddressNode.AppendChild(TheIPAddress);
            NewSMDPNode.AppendChild(UseSMDP);
            NewLoggingDirNode.AppendChild(TheLoggingDir);
            NewLoggingRateNode.AppendChild(TheLoggingRate);
        }

        private void RestoreSettingsFromXML()
        {
            try
            {
                // Just incase we fail gracefully, make sure the m_strXmlDir variable records where the
                // application was found 

                string AppStartupDir = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Strips the file name from the assembly path, e.g. "...\\bin\\App.exe" becomes
                // "...\\bin".
                AppStartupDir = AppStartupDir.Substring(0, AppStartupDir.LastIndexOf("\\"));
                string AppSettingsDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                // By default, this is where the file should be written and if we can't, the only alternative is %LocalSettings%.
                m_strXmlDir = clsHandy.CheckPathWriteAccess(AppStartupDir) ? AppStartupDir : AppSettingsDir;

                // Check the "last write" times of both the "Startup directory" and %LocalSETTINGS "saved settings" versions of the XML.
                // The reason for this is that if the User moves the Application directory, then the "Startup directory" will be empty but the
                // %LocalSETTINGS% will have the "saved settings". Also, if multiple versions of this application were installed in multiple directories,
                // the most recent save will be wherever the most recent save happened.

                FileInfo BackupXml = new FileInfo(AppStartupDir + "\\VirtualPanel_II.xml");
                FileInfo SavedSettingsXml = new FileInfo(AppSettingsDir + "\\VirtualPanel_II.xml");
                FileInfo ExistingFile = BackupXml; //start with the default

                // The LocalApplicationData copy wins only when it exists and is strictly newer. A
                // missing startup-directory file reports the earliest possible write time, so any
                // existing saved copy is newer than it.
                if (SavedSettingsXml.Exists && (SavedSettingsXml.LastWriteTimeUtc > BackupXml.LastWriteTimeUtc))
                {
                    // The %LOCALSETTINGS% version of the XML "is newer" than the Startup directory version
                    ExistingFile = SavedSettingsXml;
                }

                if (ExistingFile.Exists )
                {
                    // Load the XML Doc to restore the settings
                    System.Xml.XmlDocument SettingsXml = new System.Xml.XmlDocument();

                    // The loop below reads ChildNodes[1] as the root element. This relies on the
                    // XML declaration being node 0, as SaveSettingsToXML writes it. A file without
                    // the declaration ends up in the catch below and shows the warning.
                    SettingsXml.Load(ExistingFile.FullName);

                    // Prepare to walk through it
                    foreach (System.Xml.XmlNode Node in SettingsXml.ChildNodes[1].ChildNodes)
                    {
                        // Go through the document looking for the major sections
                        switch (Node.Name)
                        {
                            case "CommSettings":
                                LoadCommSettings(Node);
                                break;
                            case "Version":
                                break;
                        }
                    }

                    // Now make sure what happens logging interval-wise matches what we now know
                    // about the logging interval
                    setIntervalCheckMark();

                    // Delete the %LocalSettings% copy of the file
                    if( SavedSettingsXml.DirectoryName != m_strXmlDir && SavedSettingsXml.Exists)
                    {
                        // The LocalApplicationData copy is removed only when saves now go to the
                        // startup directory, so the next start does not pick up a stale copy. When
                        // saves go to LocalApplicationData, the file is kept and overwritten on
                        // close.
                        SavedSettingsXml.Delete();
                    }
                }
                else
                {
                    GiveUserFeedback("We had problems trying to load previous settings", MessageUrgency.Warning);
                }
            }
            catch (Exception)
            {
                // Don't blow up the app because we can't restore the last settings
                GiveUserFeedback("We had problems trying to load previous settings", MessageUrgency.Warning);
            }
        }

        private void LoadCommSettings(System.Xml.XmlNode WorkingNode)
        {
            // Load the comm Settings:
            // 
            //  CommSettings (WorkingNode node that is passed in
            //      ConnectionType
            //      Port
            //      Baud
            //      ID
            //      IPAddress
            //      SMDP
            //      LoggingDir
            //      LoggingRate

            foreach (System.Xml.XmlNode Node in WorkingNode.ChildNodes)
            {
                string strNodeValue = Node.InnerText.Trim ();

                switch (Node.Name)
                {
                    case "ConnectionType":
                        switch (strNodeValue)
                        {
                            case "SERIAL":
                                this.m_oConnectionData.ConnectionType = CONNECTION_TYPE.SERIAL;
                                break;
                            case "ETHERNET":
                                this.m_oConnectionData.ConnectionType = CONNECTION_TYPE.ETHERNET;
                                break;
                            default:
                                // The saved text is the enum name from ConnectionType.ToString().
                                // Any other text falls back to UNKNOWN and does not throw.
                                this.m_oConnectionData.ConnectionType = CONNECTION_TYPE.UNKNOWN;
                                break;
                        }
                        break;
                    case "Port":
                        this.m_oConnectionData.CommPort = strNodeValue;
                        break;
                    case "Baud":
                        // Int32.Parse throws on text that is not an integer. That stops the walk,
                        // and nodes after this one are not loaded while earlier ones keep their
                        // new values. RestoreSettingsFromXML catches the exception and shows a
                        // warning.
                        this.m_oConnectionData.Baud = Int32.Parse(strNodeValue);
                        break;
                    case "ID":
                        this.m_oConnectionData.ID = Int32.Parse(strNodeValue);
                        break;
                    case "IPAddress":
                        this.m_oConnectionData.IPAddress = strNodeValue;
                        break;
                    case "SMDP":
                        // Only the exact text "True" (the form bool.ToString writes) counts as
                        // true. Anything else, including "true", gives false.
                        this.m_oConnectionData.UseSMDP = strNodeValue == "True" ? true : false;
                        break;
                    case "LoggingDir":
                        clsTestingEngine.LoggingDir = strNodeValue;
                        break;
                    case "LoggingRate":
                        // Not limited to the menu's values. A rate such as 12 is accepted here but
                        // leaves no menu item checked.
                        clsTestingEngine.LoggingIntervalInSeconds = Int32.Parse(strNodeValue);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// "Logging is ON" needs both the logging flag and an open connection. With the flag set
        /// and the port closed, the menu shows OFF and the directory and frequency items stay
        /// enabled.
        /// </summary>
        private void SetLoggingMenuStates(Boolean LoggingState, Boolean ConnectionState)
        {
            // Make the menus appropriate the state. If Logging is on, then turn off the other menus to focus
            //  the user on what is happening
            if (LoggingState && ConnectionState)
            {
                this.mnuLogging.Header = "Logging is ON";
                this.mnuLoggingOnOff.Header = "Turn Logging OFF";
                this.mnuLoggingDir.IsEnabled = false;
                this.mnuLoggingFreq.IsEnabled = false;
                this.mnuLoggingFile.Header = clsTestingEngine.LoggingDir + "\\" + clsTestingEngine.LogFileName;
            }
            else
            {
                this.mnuLogging.Header = "Logging is OFF";
                this.mnuLoggingOnOff.Header = "Turn Logging ON";
                this.mnuLoggingDir.IsEnabled = true;
                this.mnuLoggingFreq.IsEnabled = true;
                this.mnuLoggingFile.Header = "";
            }
        }

        /// <summary>
        /// Exactly one item is checked when the interval is one of the sixteen listed values. Any
        /// other value leaves all of them unchecked.
        /// </summary>
        private void setIntervalCheckMark()
        {
            // All must have the "check mark" unset
            this.mnuLogFreq01Sec.IsChecked = false;
            this.mnuLogFreq02Sec.IsChecked = false;
            this.mnuLogFreq03Sec.IsChecked = false;
            this.mnuLogFreq04Sec.IsChecked = false;
            this.mnuLogFreq05Sec.IsChecked = false;
            this.mnuLogFreq06Sec.IsChecked = false;
            this.mnuLogFreq07Sec.IsChecked = false;
            this.mnuLogFreq08Sec.IsChecked = false;
            this.mnuLogFreq09Sec.IsChecked = false;
            this.mnuLogFreq10Sec.IsChecked = false;
            this.mnuLogFreq15Sec.IsChecked = false;
            this.mnuLogFreq20Sec.IsChecked = false;
            this.mnuLogFreq30Sec.IsChecked = false;
            this.mnuLogFreq40Sec.IsChecked = false;
            this.mnuLogFreq50Sec.IsChecked = false;
            this.mnuLogFreq60Sec.IsChecked = false;

            switch (clsTestingEngine.LoggingIntervalInSeconds)
            {
                case 1: mnuLogFreq01Sec.IsChecked = true; break;
                case 2: mnuLogFreq02Sec.IsChecked = true; break;
                case 3: mnuLogFreq03Sec.IsChecked = true; break;
                case 4: mnuLogFreq04Sec.IsChecked = true; break;
                case 5: mnuLogFreq05Sec.IsChecked = true; break;
                case 6: mnuLogFreq06Sec.IsChecked = true; break;
                case 7: mnuLogFreq07Sec.IsChecked = true; break;
                case 8: mnuLogFreq08Sec.IsChecked = true; break;
                case 9: mnuLogFreq09Sec.IsChecked = true; break;
                case 10: mnuLogFreq10Sec.IsChecked = true; break;
                case 15: mnuLogFreq15Sec.IsChecked = true; break;
                case 20: mnuLogFreq20Sec.IsChecked = true; break;
                case 30: mnuLogFreq30Sec.IsChecked = true; break;
                case 40: mnuLogFreq40Sec.IsChecked = true; break;
                case 50: mnuLogFreq50Sec.IsChecked = true; break;
                case 60: mnuLogFreq60Sec.IsChecked = true; break;
            }
        }

        #endregion
    }
}
