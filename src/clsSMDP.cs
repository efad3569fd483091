/*
 * Talks to a compressor over a raw serial port with a framed byte protocol, as one clsComms
 * transport. Each request is built as a short command array and framed by SMDPWrapper, which adds
 * a start byte, byte stuffing, a two-character checksum and a carriage return. After sending, the
 * reply is unframed by SMDPUnwrapper, and bytes 6 to 9 are read as a number. All port traffic goes
 * through SendCommand or SendCommandGetReply, which hold m_conversationLock so one exchange cannot
 * interleave with another. Connect must run before GetCompressorInfo, which runs each query
 * independently and reports false if any of them failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;

namespace VirtualPanel_II
{
    class clsSMDP : clsComms
    {
        private String m_strCommPort;
        private int m_iBaud;
        private int m_iID;

        public Byte[] rawData = new Byte[100];

        /// <summary>
        /// Guards every write and read on m_oPort, so concurrent callers take turns on the line.
        /// </summary>
        private object m_conversationLock = new object();

        private SerialPort m_oPort;

        /// <summary>
        /// The port name, baud rate and ID are copied now; the SerialPort itself is created on the
        /// first Connect.
        /// </summary>
        public clsSMDP(clsConnectionInformation connectionInfo)
        {
            m_strCommPort = connectionInfo.CommPort;
            m_iBaud = connectionInfo.Baud;
            m_iID = connectionInfo.ID;
        }

        public override bool IsConnected
        {
            get
            {
                return (null != m_oPort && m_oPort.IsOpen);
            }
        }

        public override bool Connect()
        {
            bool bConnected = false;

            if (null == m_oPort)
            {
                // Created once and then reused, so reconnecting after Disconnect reopens the same
                // port with the settings copied at construction. Framing is 8 data bits, no parity
                // and one stop bit.
                m_oPort = new SerialPort(m_strCommPort, m_iBaud, Parity.None, 8, StopBits.One);
            }
            try
            {
                // A 10 ms read timeout and a 100-byte receive buffer are set before Open. Any
                // exception while opening, such as a busy or missing port, makes Connect return
                // false.
                m_oPort.ReadTimeout = 10;
                m_oPort.ReadBufferSize = 100;
                m_oPort.Open();
                bConnected = true;
            }
            catch (Exception ex)
            {
                bConnected = false;
            }

            return (bConnected);
        }

        public override bool Disconnect()
        {
            if (null != m_oPort)
            {
                m_oPort.Close();
            }
            return true;
        }

        public override bool GetCompressorInfo(ref clsCompressorStatus statusHolder, int ID)
        {
            bool bStatusRead = false;
            // This dereferences m_oPort, so Connect must have run first. When the port is closed,
            // no query is sent and the method returns false.
            if (m_oPort.IsOpen)
            {
                bStatusRead = true;    // until a query gets no good reply
                byte[] byteOutgoing;
                byte[] byteIncoming;
                #region Temp
                // Each query has its own try block. One bad reply marks the whole read as false,
                // but the other queries still run, and the failed field keeps its previous value.
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPCoolantIn(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    // The reply holds tenths of a degree Celsius. Dividing the Single by 10 keeps
                    // the fraction, and CtoF converts it. Example: bytes 6..9 = 00 00 00 FA give
                    // 250, which is 25.0 C, stored as 77.0.
                    statusHolder.CoolantIn = CtoF(SMDPExtractTempOrPressure(ref byteIncoming) / 10);
                }
                catch (System.Exception ex) { bStatusRead = false; }
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPCoolantOut(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    statusHolder.CoolantOut = CtoF(SMDPExtractTempOrPressure(ref byteIncoming) / 10);
                }
                catch (System.Exception ex) { bStatusRead = false; }
                // The coolant-in, coolant-out, helium and oil queries differ only in their last
                // command byte (0, 1, 2 and 3), and every reply is parsed the same way.
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPOil(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    statusHolder.Oil = CtoF(SMDPExtractTempOrPressure(ref byteIncoming) / 10);
                }
                catch (System.Exception ex) { bStatusRead = false; }
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPHelium(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    statusHolder.Helium = CtoF(SMDPExtractTempOrPressure(ref byteIncoming) / 10);
                }
                catch (System.Exception ex) { bStatusRead = false; }
                #endregion

                #region Pressure
                try
                {
                    // Pressures also arrive in tenths but get no unit conversion. The high and low
                    // pressure queries differ only in their last byte, 0 or 1.
                    byteOutgoing = SMDPWrapper(SMDPHighPressure(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    statusHolder.HighPressure = SMDPExtractTempOrPressure(ref byteIncoming) / 10;
                }
                catch (System.Exception ex) { bStatusRead = false; }
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPLowPressure(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    statusHolder.LowPressure = SMDPExtractTempOrPressure(ref byteIncoming) / 10;
                }
                catch (System.Exception ex) { bStatusRead = false; }
                #endregion

                #region Other Info
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPMotorCurrent(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    // Motor current is stored as the raw integer, with no scaling.
                    statusHolder.MotorCurrent = SMDPExtractTempOrPressure(ref byteIncoming);
                }
                catch (System.Exception ex) { bStatusRead = false; }
                try
                {
                    byteOutgoing = SMDPWrapper(SMDPCompressorStatus(ID));
                    byteIncoming = SendCommandGetReply(byteOutgoing, byteOutgoing.Length);
                    // The reply carries only a running flag, so OperatingState is set to one of
                    // two codes: 3 when running and 0 otherwise.
                    statusHolder.Running = SMDPExtractBool(ref byteIncoming);
                    statusHolder.OperatingState = statusHolder.Running ? OperatingState.OSRunning_Normally : OperatingState.OSReady_To_Start;
                }
                catch (System.Exception ex) { bStatusRead = false; }
                #endregion
            }
            return (bStatusRead);
        }

        public override bool EnableCompressor()
        {
            bool bSent = false;

            // Uses the ID stored at construction, whereas GetCompressorInfo takes the ID as a
            // parameter. Returns true once the bytes are written; no reply is read.
            byte[] byteOutgoing = SMDPWrapper(SMDPCompressorON(m_iID));
            SendCommand(byteOutgoing, byteOutgoing.Length);
            bSent = true;

            return (bSent);
        }

        public override bool DisableCompressor()
        {
            bool bSent = false;

            // Same path as EnableCompressor, but with the OFF command; no acknowledgement is
            // checked.
            byte[] byteOutgoing = SMDPWrapper(SMDPCompressorOFF(m_iID));
            SendCommand(byteOutgoing, byteOutgoing.Length);
            bSent = true;

            return (bSent);
        }

        public override bool ClearCompressorData()
        {
            rawData = new Byte[100];
            return true;
        }

        private void SendCommand(byte[] Command, int length)
        {
            // Waits up to 20 polls of 10 ms for the output buffer to drain, then pauses a fixed 20
            // ms before releasing the lock.
            lock (m_conversationLock)
            {
                m_oPort.Write(Command, 0, length);
                for (int x = 0; (m_oPort.BytesToWrite > 0) && (x < 20); x++)
                {
                    Thread.Sleep(10);
                }
                Thread.Sleep(20);
            }
        }

        private byte[] SendCommandGetReply(byte[] Command, int length)
        {
            byte[] ret = new byte[0];
            // The whole request-and-reply exchange runs under the lock, so a second caller's bytes
            // cannot land between a request and its answer.
            lock (m_conversationLock)
            {
                m_oPort.Write(Command, 0, length);
                int TimeOut = 0;
                // Because of the post-increment in TimeOut++ < 20, each wait loop runs at most 20
                // times, about 200 ms. The second loop waits for the first reply byte.
                for (; (m_oPort.BytesToWrite > 0) && (TimeOut++ < 20); )
                {
                    Thread.Sleep(10);
                }

                TimeOut = 0;
                for (; (m_oPort.BytesToRead == 0) && (TimeOut++ < 20); )
                {
                    Thread.Sleep(10);
                }

                byte[] RecData = new byte[100];
                // If nothing arrived, ret stays empty. The extract helpers then throw
                // FormatException, which GetCompressorInfo catches.
                if (m_oPort.BytesToRead > 0)
                {
                    int x;
                    // Reading stops once the byte count stays the same across a 10 ms sleep, which
                    // is taken as the end of the reply. Example: counts of 4, then 11, then 11
                    // lead to reading 11 bytes.
                    do
                    {
                        x = m_oPort.BytesToRead;
                        Thread.Sleep(10);
                    } while (x != m_oPort.BytesToRead);
                    RecData = new byte[x];
                    m_oPort.Read(RecData, 0, x);
                    ret = SMDPUnwrapper(RecData);
                }
            }
            return ret;
        }

        //
        // Number Validation / Low Level
        //
        //This function stuffs any of the reserved characters within the buffer
        private byte[] SMDPWrapper(byte[] data)
        {
            // Frame layout: 0x02, then the payload, then two checksum characters, then 0x0D. In
            // the payload, 0x02, 0x0D and 0x07 are each replaced by 0x07 followed by 0x30, 0x31 or
            // 0x32. The checksum is the sum of the unstuffed bytes modulo 256, with each nibble
            // added to 0x30, so both characters lie in 0x30..0x3F and never collide with a
            // reserved byte.
            List<byte> Packet = new List<byte>();
            Int32 checksum = 0;
            //put beginning of text character in beginning of packet
            Packet.Add(0x02);
            for (int x = 0; x < data.Length; x++)
            {
                checksum += data[x];

                switch (data[x])
                {
                    case 0x02: Packet.Add(0x07);
                        Packet.Add(0x30);
                        break;
                    case 0x0D: Packet.Add(0x07);
                        Packet.Add(0x31);
                        break;
                    case 0x07: Packet.Add(0x07);
                        Packet.Add(0x32);
                        break;
                    default: Packet.Add(data[x]);
                        break;
                }
            }
            // Example with the coolant-in query for ID 16: the bytes 10 80 63 0D 8F 00 sum to
            // 0x18F, which is 0x8F after the modulo, giving 0x38 and 0x3F. The full frame is 02 10
            // 80 63 07 31 8F 00 38 3F 0D.
            checksum %= (0x100);
            Packet.Add((byte)(0x30 + ((checksum & 0xf0) >> 4))); //Checksum mask
            Packet.Add((byte)(0x30 + (checksum & 0x0f)));
            //put end of text character in end of packet
            Packet.Add(0x0D); //13
            byte[] ret = new byte[Packet.Count];

            for (int x = 0; x < Packet.Count; x++)
            {
                ret[x] = Packet[x];
            }
            return ret;
        }

        //This function unstuffs any of the reserved characters
        private byte[] SMDPUnwrapper(byte[] data)
        {
            // Reverses SMDPWrapper. It checks for 0x02 at the start and 0x0D at the end, unstuffs
            // the bytes between them, and recomputes the checksum over the unstuffed bytes to
            // compare with the two characters before 0x0D. A mismatch, or an escape byte followed
            // by anything other than 0x30..0x32, throws FormatException. The returned payload
            // carries no framing, so index 0 is the byte that followed 0x02.
            List<byte> Buffer = new List<byte>();
            if (0x02 != data[0])
            {
                throw (new FormatException("Missing SMDP leading 0x02 char"));
            };
            if (0x0D != data[data.Length - 1])
            {
                throw (new FormatException("Missing SMDP trailing 0x0D char"));
            };
            int checksum = 0;
            // The bound x < Length-3 stops before the two checksum characters and the trailing
            // 0x0D. The inner x++ skips the second byte of an escape pair.
            for (int x = 1; x < (data.Length - 3); x++)
            {
                byte Temp = data[x];
                if (0x07 == Temp)
                {
                    Temp = data[x + 1];
                    switch (Temp)
                    {
                        case (0x30): Temp = 0x02;
                            x++;
                            break;
                        case (0x31): Temp = 0x0D;
                            x++;
                            break;
                        case (0x32): Temp = 0x07;
                            x++;
                            break;
                        default: throw (new FormatException("Missing SMDP bad byte stuffing"));
                    }
                }
                Buffer.Add(Temp);
                checksum += Temp;
            }
            checksum %= 0x100;
            byte ChecksumMajor = (byte)(0x30 + ((checksum & 0xf0) >> 4)); //Checksum mask
            byte ChecksumMinor = (byte)(0x30 + (checksum & 0x0f));
            if ((ChecksumMajor != data[data.Length - 3]) || (ChecksumMinor != data[data.Length - 2]))
            {
                throw (new FormatException("Missing SMDP bad checksum"));
            };

            byte[] ret = new byte[Buffer.Count];

            for (int x = 0; x < Buffer.Count; x++)
            {
                ret[x] = Buffer[x];
            }
            return ret;
        }

        // SMDP Command Set
        // CDA Status
        private byte[] SMDPCompressorStatus(int ID)//This command is used as a message to the compressor to query the status
        {
            // #control + query
            return new byte[] { (byte)ID, 0x80, 0x63, 0x5F, 0x95, 0x00 };
        }

        // CDA Motor Current
        private byte[] SMDPMotorCurrent(int ID)// This command is used as a message to the compressor to query the motor current
        {
            // #control + query
            // c 139
            return new byte[] { (byte)ID, 0x80, 0x63, 0x63, 0x8B, 0x00 };
        }

        //Compressor ON
        private byte[] SMDPCompressorON(int ID)//This command is used as a message to the compressor to change the operating state to “ON”
        {
            // #control + set
            return new byte[] { (byte)ID, 0x80, 0x61, 0xD5, 0x01, 0x00, 0x00, 0x00, 0x00, 0x01 };
        }

        //Compressor OFF
        private byte[] SMDPCompressorOFF(int ID)//This command is used as a message to the compressor to change the operating state to “OFF”
        {
            // #control + set
            return new byte[] { (byte)ID, 0x80, 0x61, 0xC5, 0x98, 0x00, 0x00, 0x00, 0x00, 0x01 };
        }

        //Cooling In
        private byte[] SMDPCoolantIn(int ID)//This command is used as a message to the compressor to query the cooling line temperature
        {
            // #control + query
            // c  143
            return new byte[] { (byte)ID, 0x80, 0x63, 0x0D, 0x8F, 0x00 };
        }

        //Cooling Out
        private byte[] SMDPCoolantOut(int ID)//This command is used as a message to the compressor to query the cooling line temperature
        {
            // #control + query
            // c  143
            return new byte[] { (byte)ID, 0x80, 0x63, 0x0D, 0x8F, 0x01 };
        }

        //Helium
        private byte[] SMDPHelium(int ID)//This command is used as a message to the compressor to query the helium temperature
        {
            // #control + query
            // c  143
            return new byte[] { (byte)ID, 0x80, 0x63, 0x0D, 0x8F, 0x02 };
        }

        //Oil
        private byte[] SMDPOil(int ID)//This command is used as a message to the compressor to query the oil temperature
        {
            // #control + query
            // c  143
            return new byte[] { (byte)ID, 0x80, 0x63, 0x0D, 0x8F, 0x03 };
        }

        //HighPressure
        private byte[] SMDPHighPressure(int ID)//This command is used as a message to the compressor to query the high pressure
        {
            // #control + query
            return new byte[] { (byte)ID, 0x80, 0x63, 0xAA, 0x50, 0x00 };
        }

        //LowPressure
        private byte[] SMDPLowPressure(int ID)//This command is used as a message to the compressor to query the low pressure
        {
            // #control + query
            return new byte[] { (byte)ID, 0x80, 0x63, 0xAA, 0x50, 0x01 };
        }

        private Single SMDPExtractTempOrPressure(ref byte[] theData)
        {
            Single fValue = 0;
            try
            {
                // Bytes 6 to 9 of the unframed reply form a big-endian unsigned 32-bit value,
                // built by place value. A reply shorter than 10 bytes throws
                // IndexOutOfRangeException, which is rethrown as FormatException. A Single holds
                // integers exactly only up to 16777216.
                fValue = 0x1000000 * theData[6];
                fValue += 0x10000 * theData[7];
                fValue += 0x100 * theData[8];
                fValue += theData[9];
            }
            catch (System.Exception ex) { throw (new FormatException("Missing SMDP data bytes", ex)); }
            return (fValue);
        }

        private bool SMDPExtractBool(ref byte[] theData)
        {
            bool bTemp = false;
            try
            {
                // Only byte 9 is checked; any nonzero value means true.
                bTemp = (0 < theData[9]) ? true : false;
            }
            catch (System.Exception ex) { throw (new FormatException("Missing SMDP data bytes", ex)); }
            return (bTemp);
        }

        private Single CtoF(Single tempInC)
        {
            // Example: 25 gives 25*9/5+32 = 77.
            return ((tempInC * 9) / 5) + 32;
        }
    }
}
