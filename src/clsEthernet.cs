/*
 * Reads and controls a compressor over Modbus TCP through ModbusTCP.Master, as one clsComms
 * transport. Connect opens port 502 on the IP address copied from clsConnectionInformation at
 * construction. GetCompressorInfo reads an input-register block into the public rawData buffer,
 * then decodes fixed byte offsets into a clsCompressorStatus. Each 16-bit register arrives high
 * byte first, and each 32-bit float spans two registers with the high word second, so every value
 * is rearranged into byteTemp for a little-endian BitConverter. EnableCompressor and
 * DisableCompressor each write one register, and ClearCompressorData resets only rawData.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace VirtualPanel_II
{
    class clsEthernet : clsComms
    {
        private ModbusTCP.Master m_ModbusTCP = new ModbusTCP.Master();
        private String m_strIP = "";

        /// <summary>
        /// Filled by reference on each read and kept between calls, so a decode sees whatever the
        /// last read left here. ClearCompressorData replaces it with a fresh zeroed 100-byte array.
        /// </summary>
        public Byte[] rawData = new Byte[100];

        public clsEthernet(clsConnectionInformation connectionInfo)
        {
            // Only the IP address is copied, so later edits to connectionInfo do not reach this
            // object.
            m_strIP = connectionInfo.IPAddress;
        }

        public override bool IsConnected
        {
            get
            {
                return (m_ModbusTCP.connected);
            }
        }

        public override bool Connect()
        {
            // 502 is the registered Modbus TCP port. The result is the master's connected flag,
            // read after the call.
            m_ModbusTCP.connect(m_strIP, 502);
            return (m_ModbusTCP.connected);
        }

        public override bool Disconnect()
        {
            // Nothing assigns this, so the result is false whether or not a master existed.
            bool bConnected = false;

            if (m_ModbusTCP != null)
            {
                m_ModbusTCP.disconnect();
            }

            return (bConnected);
        }

        public override bool GetCompressorInfo(ref clsCompressorStatus statusHolder, int ID)
        {
            bool bStatusRead = false;
            double value;
            uint uValue;
            byte[] byteTemp = new byte[4];

            // The read targets the device ID passed in, not one stored in this class. The decode
            // below uses bytes 0 through 67.
            m_ModbusTCP.ReadInputRegister((Byte)ID, 1, 1, 35, ref rawData);

            // Index 67 is the highest byte read below, so a buffer of 68 or more bytes lets every
            // offset resolve. A null or shorter buffer skips decoding, leaves statusHolder
            // untouched and returns false.
            if ((null != rawData) && (67 < rawData.Length))
            {
                bStatusRead = true;    // the status registers were read
                #region Status
                // The high byte of register 0 goes into byteTemp[1] and the low byte into
                // byteTemp[0]. Example: rawData[0]=0x00 and rawData[1]=0x03 give 3, which is
                // OSRunning_Normally.
                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[0];    // most significant byte
                byteTemp[0] = rawData[1];     // least significant byte
                // convert from byte array to int16
                Int16 currentState = BitConverter.ToInt16(byteTemp, 0);
                statusHolder.OperatingState = currentState;

                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[2];    // most significant byte
                byteTemp[0] = rawData[3];     // least significant byte
                // convert from byte array to int16
                Int16 compressorRunning = BitConverter.ToInt16(byteTemp, 0);
                // Any positive value counts as running. Zero, and negative values (high bit set in
                // rawData[2]), count as stopped.
                statusHolder.Running = (0 < compressorRunning) ? true : false;

                // The float's high word is the second register, so bytes 6 and 7 become its top
                // and bytes 4 and 5 its bottom. Example: rawData[4..7] = 00 00 3F 80 assembles
                // 0x3F800000, which is 1.0.
                byteTemp[3] = rawData[6];
                byteTemp[2] = rawData[7];
                byteTemp[1] = rawData[4];
                byteTemp[0] = rawData[5];
                value = clsHandy.BAToSingle(byteTemp, 0);

                // The cast truncates toward zero before the value is stored in the double field,
                // so 2.9 becomes 2.
                statusHolder.Warnings = (int)value;

                byteTemp[3] = rawData[10];
                byteTemp[2] = rawData[11];
                byteTemp[1] = rawData[8];
                byteTemp[0] = rawData[9];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.Alarms = (int)value;
                #endregion

                #region Scale
                // The scale registers at bytes 56 to 59 are stored as raw codes. No unit
                // conversion is applied to the readings here.
                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[56];    // most significant byte
                byteTemp[0] = rawData[57];     // least significant byte
                // convert from byte array to int16
                Int16 pressureScale = BitConverter.ToInt16(byteTemp, 0);
                statusHolder.PressureScale = pressureScale;

                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[58];    // most significant byte
                byteTemp[0] = rawData[59];     // least significant byte
                // convert from byte array to int16
                Int16 tempScale = BitConverter.ToInt16(byteTemp, 0);
                statusHolder.TempScale = tempScale; 
                #endregion

                #region Temp
                // Each reading from here on uses the same word order at a 4-byte stride: CoolantIn
                // at 12, CoolantOut 16, Oil 20, Helium 24, the pressures 28 to 44, MotorCurrent 48
                // and HoursOfOperation 52.
                byteTemp[3] = rawData[14];
                byteTemp[2] = rawData[15];
                byteTemp[1] = rawData[12];
                byteTemp[0] = rawData[13];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.CoolantIn = value;

                byteTemp[3] = rawData[18];
                byteTemp[2] = rawData[19];
                byteTemp[1] = rawData[16];
                byteTemp[0] = rawData[17];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.CoolantOut = value;

                byteTemp[3] = rawData[22];
                byteTemp[2] = rawData[23];
                byteTemp[1] = rawData[20];
                byteTemp[0] = rawData[21];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.Oil = value;

                byteTemp[3] = rawData[26];
                byteTemp[2] = rawData[27];
                byteTemp[1] = rawData[24];
                byteTemp[0] = rawData[25];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.Helium = value;
                #endregion

                #region Pressure
                byteTemp[3] = rawData[30];
                byteTemp[2] = rawData[31];
                byteTemp[1] = rawData[28];
                byteTemp[0] = rawData[29];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.LowPressure = value;

                byteTemp[3] = rawData[34];
                byteTemp[2] = rawData[35];
                byteTemp[1] = rawData[32];
                byteTemp[0] = rawData[33];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.LowPressureAverage = value;

                byteTemp[3] = rawData[38];
                byteTemp[2] = rawData[39];
                byteTemp[1] = rawData[36];
                byteTemp[0] = rawData[37];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.HighPressure = value;

                byteTemp[3] = rawData[42];
                byteTemp[2] = rawData[43];
                byteTemp[1] = rawData[40];
                byteTemp[0] = rawData[41];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.HighPressureAverage = value;

                byteTemp[3] = rawData[46];
                byteTemp[2] = rawData[47];
                byteTemp[1] = rawData[44];
                byteTemp[0] = rawData[45];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.DeltaPressure = value;
                #endregion

                #region Other Data
                byteTemp[3] = rawData[50];
                byteTemp[2] = rawData[51];
                byteTemp[1] = rawData[48];
                byteTemp[0] = rawData[49];
                value = clsHandy.BAToSingle(byteTemp, 0);

                statusHolder.MotorCurrent = value;

                byteTemp[3] = rawData[54];
                byteTemp[2] = rawData[55];
                byteTemp[1] = rawData[52];
                byteTemp[0] = rawData[53];
                value = clsHandy.BAToSingle(byteTemp, 0);

                // Because this is a single-precision float, whole-hour counts above 16777216 can
                // no longer all be represented exactly.
                statusHolder.HoursOfOperation = value;
                #endregion

                #region Panel Info
                // This value is overwritten by bytes 66 and 67 at the end of the region, so only
                // the later value remains in PanelSerNumber.
                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[60];    // most significant byte
                byteTemp[0] = rawData[61];     // least significant byte
                // convert from byte array to uint16
                uValue = BitConverter.ToUInt16(byteTemp, 0);
                statusHolder.PanelSerNumber = uValue;

                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[62];    // most significant byte
                byteTemp[0] = rawData[63];     // least significant byte
                // convert from byte array to uint16
                uValue = BitConverter.ToUInt16(byteTemp, 0);

                String cTemp = "";

                // The high byte picks the series and the low byte appends a variant. Example:
                // 0x0307 gives "10" then "04", so ModelNumber is "1004". An unlisted high byte
                // gives "??", and an unlisted low byte appends nothing.
                uint tempUint = uValue & 0xff00;

                switch (tempUint)
                {
                    case (0x0100): cTemp = "08"; break;
                    case (0x0200): cTemp = "09"; break;
                    case (0x0300): cTemp = "10"; break;
                    case (0x0400): cTemp = "11"; break;
                    case (0x0500): cTemp = "28"; break;
                    case (0x0600): cTemp = "Testbox"; break;
                    default: cTemp = "??"; break;
                }

                switch (uValue & 0x00ff)
                {
                    case (0x01): cTemp += "A1"; break;
                    case (0x02): cTemp += "01"; break;
                    case (0x03): cTemp += "02"; break;
                    case (0x04): cTemp += "03"; break;
                    case (0x05): cTemp += "H3"; break;
                    case (0x06): cTemp += "I3"; break;
                    case (0x07): cTemp += "04"; break;
                    case (0x08): cTemp += "H4"; break;
                    case (0x09): cTemp += "05"; break;
                    case (0x0A): cTemp += "H5"; break;
                    case (0x0B): cTemp += "I6"; break;
                    case (0x0C): cTemp += "06"; break;
                    case (0x0D): cTemp += "07"; break;
                    case (0x0E): cTemp += "H7"; break;
                    case (0x0F): cTemp += "I7"; break;
                    case (0x10): cTemp += "08"; break;
                    case (0x11): cTemp += "09"; break;
                    case (0x12): cTemp += "9C"; break;
                    case (0x13): cTemp += "10"; break;
                    case (0x14): cTemp += "1I"; break;
                    case (0x15): cTemp += "11"; break;
                    case (0x16): cTemp += "12"; break;
                    case (0x17): cTemp += "13"; break;
                    case (0x18): cTemp += "14"; break;
                }
                statusHolder.ModelNumber = cTemp;

                // Each version part uses one byte, so major and minor each run from 0 to 255. Byte
                // 65 is major and byte 64 is minor, and the string puts minor first: rawData[64]=2
                // and rawData[65]=5 give "2.5".
                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = 0;
                byteTemp[0] = rawData[65];
                // convert from byte array to uint16
                uint uValueMajor = BitConverter.ToUInt16(byteTemp, 0);
                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = 0;
                byteTemp[0] = rawData[64];
                // convert from byte array to uint16
                uint uValueMinor = BitConverter.ToUInt16(byteTemp, 0);

                statusHolder.SoftwareRev = uValueMinor.ToString() + "." + uValueMajor.ToString();

                byteTemp[3] = 0;
                byteTemp[2] = 0;
                byteTemp[1] = rawData[66];    // most significant byte
                byteTemp[0] = rawData[67];     // least significant byte
                // convert from byte array to uint16
                uValue = BitConverter.ToUInt16(byteTemp, 0);
                statusHolder.PanelSerNumber = uValue;
                #endregion
            }

            return (bStatusRead);
        }

        public override bool EnableCompressor()
        {
            bool bSent = false;

            // Writes the big-endian value 0x0001 to register 0x03e7. The result is true once the
            // call returns, whether or not the device acted on it.
            Byte[] byteTemp = new Byte[2];
            byteTemp[0] = 0;
            byteTemp[1] = 1;
            m_ModbusTCP.WriteSingleRegister(0x03e7, 1, 1, byteTemp);
            bSent = true;

            return (bSent);
        }

        public override bool DisableCompressor()
        {
            bool bSent = false;

            // Same register write as EnableCompressor, but with the value 0x00FF instead of
            // 0x0001.
            Byte[] byteTemp = new Byte[2];
            byteTemp[0] = 0;
            byteTemp[1] = 255;
            m_ModbusTCP.WriteSingleRegister(0x03e7, 1, 1, byteTemp);
            bSent = true;

            return (bSent);
        }

        public override bool ClearCompressorData()
        {
            // Only the buffer is reset; any status objects already filled keep their values.
            rawData = new Byte[100];
            return true;
        }
    }
}
