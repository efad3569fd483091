using System;

namespace VirtualPanel_II
{
    public class clsMessageEventArgs : EventArgs
    {
        private MessageUgency m_eUrgency;
        private string m_strMessage = "";

        public clsMessageEventArgs(string theMessage, MessageUgency urgencyLevel)
        {
            m_strMessage = theMessage;
            m_eUrgency = urgencyLevel;
        }

        public string Message
        {
            get { return m_strMessage; }
            set { m_strMessage = value.Trim(); }
        }

        public MessageUgency Urgency
        {
            get { return m_eUrgency; }
            set { m_eUrgency = value; }
        }
    }
}
