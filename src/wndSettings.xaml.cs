/*
 * Lets the user edit connection settings, either serial (port and baud) or Ethernet (IP address),
 * plus an ID and an SMDP flag. The constructor that takes a clsConnectionInformation loads the
 * port list from the system and preselects the controls from that object. Save builds a new
 * settings object from the controls and passes it to CommSettingsChanged subscribers, then closes.
 * The caller's original object is never changed.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for wndSettings.xaml
    /// </summary>
    public partial class wndSettings : Window
    {
        /// <summary>
        /// Subscribers get a newly built settings object, not the one passed to the constructor.
        /// </summary>
        public delegate void CommSettingsChangedHandler(object sender, clsConnectionInformation commInfo);
        public event CommSettingsChangedHandler CommSettingsChanged;

        public wndSettings()
        {
            InitializeComponent();
        }

        public wndSettings( clsConnectionInformation commInfo )
        {
            InitializeComponent();

            // The port list is filled before the selection loop below, because that loop can only
            // select ports that are present now. A saved port that no longer exists is left
            // unselected.
            PopulateCommsAvailable( ref cbPort );

            // Baud items are matched by comparing their content text with the number's text, so a
            // saved baud that is not in the list leaves nothing selected.
            foreach ( ComboBoxItem item in cbBaud.Items )
            {
                if ( item.Content.ToString() == commInfo.Baud.ToString() )
                {
                    cbBaud.SelectedItem = item;
                }
            }

            foreach ( string item in cbPort.Items )
            {
                if ( item == commInfo.CommPort )
                {
                    cbPort.SelectedItem = item;
                }
            }

            rbSerial.IsChecked = ( CONNECTION_TYPE.SERIAL == commInfo.ConnectionType ) ? true : false;
            rbEthernet.IsChecked = ( CONNECTION_TYPE.ETHERNET == commInfo.ConnectionType ) ? true : false;
            txtID.Text = commInfo.ID.ToString();
            txtIPAddress.Text = commInfo.IPAddress.ToString();
            chkSMDP.IsChecked = commInfo.UseSMDP;

            // Shows only the group box for the chosen connection type. If the type is neither
            // serial nor Ethernet, both boxes collapse.
            gbSerial.Visibility = ( true == rbSerial.IsChecked ) ? Visibility.Visible : Visibility.Collapsed;
            gbEthernet.Visibility = ( true == rbEthernet.IsChecked ) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnSave_Click( object sender, RoutedEventArgs e )
        {
            clsConnectionInformation settings = new clsConnectionInformation();
            int tempVal;

			// Text that does not parse falls back to 115200 baud. An ID that does not parse falls
			// back to 0x10 (16).
			settings.Baud = Int32.TryParse(cbBaud.Text, out tempVal) ? tempVal : 115200;
			settings.CommPort = cbPort.Text.Trim();
            // Stays UNKNOWN if neither radio button is checked. Serial is tested last, so it wins
            // if both are somehow checked.
            settings.ConnectionType = CONNECTION_TYPE.UNKNOWN;
            if ( true == rbEthernet.IsChecked )
            {
                settings.ConnectionType = CONNECTION_TYPE.ETHERNET;
            }
            if ( true == rbSerial.IsChecked )
            {
                settings.ConnectionType = CONNECTION_TYPE.SERIAL;
            }
			settings.ID = Int32.TryParse(txtID.Text, out tempVal) ? tempVal : 0x10;
            settings.IPAddress = txtIPAddress.Text.Trim();
            settings.UseSMDP = ( true == chkSMDP.IsChecked );

            if ( null != CommSettingsChanged )
            {
                CommSettingsChanged( this, settings );
            }

            Close();
        }

        private void txtIPAddress_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            txtIPAddress.SelectAll();
        }

        /// <summary>
        /// Rescans the ports each time the drop-down opens, so devices plugged in while the window
        /// is open still appear.
        /// </summary>
        private void cbPort_DropDownOpened( object sender, EventArgs e )
        {
            PopulateCommsAvailable( ref cbPort );
        }

        /// <summary>
        /// If GetPortNames throws, the exception is swallowed before Clear runs, so the existing
        /// list is kept.
        /// </summary>
        private void PopulateCommsAvailable( ref ComboBox theBoxToFill )
        {
            try
            {
                string[] comm_ports = SerialPort.GetPortNames();
                theBoxToFill.Items.Clear();
                foreach ( string port in comm_ports )
                {
                    theBoxToFill.Items.Add( port );
                }
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// Chooses the group box from the clicked button's Name rather than from the handler it is
        /// attached to, so the same handler can serve both radio buttons.
        /// </summary>
        private void rbSerial_Click( object sender, RoutedEventArgs e )
        {
            RadioButton theClicked = (RadioButton)sender;

            gbSerial.Visibility = ( "rbSerial" == theClicked.Name ) ? Visibility.Visible : Visibility.Collapsed;
            gbEthernet.Visibility = ( "rbEthernet" == theClicked.Name ) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void btnCancel_Click( object sender, RoutedEventArgs e )
        {
            Close();
        }
    }
}
