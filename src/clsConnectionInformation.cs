/*
 * Holds the settings that a transport object copies when it is constructed: link type, IP address,
 * serial port name, baud rate, device ID and an SMDP flag. The Baud and ID setters ignore
 * out-of-range values without error, so the field keeps its previous or default value.
 */
using System;
using System.IO.Ports;

namespace VirtualPanel_II
{
    public class clsConnectionInformation
    {
        public CONNECTION_TYPE m_eConnectionType;
        private String m_strIP = "192.168.0.10";
        private String m_strPort = "COM1";
        private int m_iBaud = 115200;
        private int m_iID = 16;
        private bool m_bSMDP = false;

        public CONNECTION_TYPE ConnectionType
        {
            get
            {
                return (m_eConnectionType);
            }
            set
            {
                m_eConnectionType = value;
            }
        }
        public String IPAddress
        {
            get
            {
                return (m_strIP);
            }
            set
            {
                m_strIP = value;
            }
        }
        public String CommPort
        {
            get
            {
                return (m_strPort);
            }
            set
            {
                m_strPort = value;
            }
        }
        public int Baud
        {
            get
            {
                return (m_iBaud);
            }
            set
            {
                // Only the listed standard rates are accepted. Setting 12345 leaves m_iBaud
                // unchanged, which is 115200 by default.
                if (4800 == value || 9600 == value || 14400 == value || 19200 == value || 28800 == value || 38400 == value || 56000 == value || 57600 == value || 115200 == value)
                {
                    m_iBaud = value;
                }
            }
        }
        const int MAX_UINT8 = 256;
        /// <summary>
        /// Valid IDs are 1 to 255, so the value fits in the single byte that the transports cast it
        /// to. Setting 0 or 256 is ignored and the default of 16 stays.
        /// </summary>
        public int ID
        {
            get
            {
                return (m_iID);
            }
            set
            {
                //do some validation here on the ID
                if (0 < value && MAX_UINT8 > value)
                {
                    m_iID = value;
                }
            }
        }
        public bool UseSMDP
        {
            get
            {
                return (m_bSMDP);
            }
            set
            {
                m_bSMDP = value;
            }
        }
    }
}
