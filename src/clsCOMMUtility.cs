/*
 * Shared constants for the panel code: the link kinds, the message urgency levels, and the integer
 * operating-state codes that the transport classes store in clsCompressorStatus.OperatingState.
 */
using System.IO.Ports;

namespace VirtualPanel_II
{
    public enum CONNECTION_TYPE
    {
        SERIAL,
        ETHERNET,
        UNKNOWN
    }

    public enum MessageUrgency
    {
        General,
        Warning,
        Urgent
    }

    //The compressor panel's operating state codes (clsCompressorStatus.OperatingState)
    public static class OperatingState
    {
        /// <summary>
        /// The codes are not contiguous, and clsSMDP only ever sets 0 or 3, chosen from its running
        /// flag.
        /// </summary>
        public const int OSReady_To_Start = 0;
        public const int OSStarting = 2;
        public const int OSRunning_Normally = 3;
        public const int OSStopping = 5;
        public const int OSError_Lockout = 6;
        public const int OSError = 7;
        public const int OSHeType_Cooldown = 8;
        public const int OSPower_Related_Error = 9;
        public const int OSRecovering_From_Error = 14;
        public const int OSRecovered_From_Error = 15;
    }
}
