/*
 * Carries one text message and its urgency level as event arguments. The constructor stores the
 * text exactly as given, while the Message setter trims surrounding whitespace first.
 */
using System;

namespace VirtualPanel_II
{
    public class clsMessageEventArgs : EventArgs
    {
        private MessageUrgency m_eUrgency;
        private string m_strMessage = "";

        public clsMessageEventArgs(string theMessage, MessageUrgency urgencyLevel)
        {
            m_strMessage = theMessage;
            m_eUrgency = urgencyLevel;
        }

        public string Message
        {
            get { return m_strMessage; }
            set { m_strMessage = value.Trim(); }
        }

        public MessageUrgency Urgency
        {
            get { return m_eUrgency; }
            set { m_eUrgency = value; }
        }
    }
}
