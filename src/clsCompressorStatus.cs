using System;

namespace VirtualPanel_II
{
    /// <summary>
    /// Each GetCompressorInfo writes into an existing instance, so a field the transport does not
    /// read keeps its earlier value. The SMDP path never touches the averages, scales, warnings,
    /// alarms or panel fields.
    /// </summary>
    public class clsCompressorStatus
    {
        public int OperatingState = 0;	//16 bit Operating State
        public bool Running = false;	//16 bit Compressor Running
        public double Warnings = 0;		//Float 32 Bit
        public double Alarms = 0;		//Float 32 Bit
        public double CoolantIn = 0;	//Float 32 Bit
        public double CoolantOut = 0;	//Float 32 Bit
        public double Oil = 0;			//Float 32 Bit
        public double Helium = 0;		//Float 32 Bit
        public double LowPressure = 0;	//Float 32 Bit
        public double LowPressureAverage = 0;	//Float 32 Bit
        public double HighPressure = 0;	//Float 32 Bit
        public double HighPressureAverage = 0;	//Float 32 Bit
        public double DeltaPressure = 0;//Float 32 Bit
        public double MotorCurrent = 0;	//Float 32 Bit
        public double HoursOfOperation = 0;	//Float 32 Bit

        public int PressureScale = 0;	//16 bit
        public int TempScale = 0;       //16 bit
        public UInt32 PanelSerNumber = 0;//16Bit
        public String ModelNumber = "";	//16 Bit Variable (08/09/10/11/28/Testbox)(A1/01/02/03/H3/I3/04/H4/05/H5/I6/06/07/H7/I7/08/09/9C/10/1I/11/12/13/14)
        public String SoftwareRev = "";//Minor/Major
    }
}
