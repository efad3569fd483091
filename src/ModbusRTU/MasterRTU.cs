/*
 * Acts as a Modbus RTU master over a serial port. It opens a SerialPort, frames each request as
 * slave address, function code, two big-endian 16-bit fields and a CRC, writes it, then blocks
 * while reading a reply whose length is worked out in advance from the request. Every public read
 * or write method runs the same steps in order: confirm the port is open, discard both buffers,
 * build the frame, write it, read the reply, verify its CRC, then copy the data out. Results come
 * back three ways: the bool return value, the modbusStatus string, and the MessageOut event
 * carrying that same string. The timeout and refresh values are static, so all instances share
 * them.
 */
using System;
using System.IO.Ports;
using System.Linq;

namespace ModbusRTU
{
  public class MasterRTU
  {
    //  Modbus function codes for function code field
    private const byte fctReadCoil = 1;
    private const byte fctReadDiscreteInputs = 2;
    private const byte fctReadHoldingRegister = 3;
    private const byte fctReadInputRegister = 4;
    private const byte fctWriteSingleCoil = 5;
    private const byte fctWriteSingleRegister = 6;
    private const byte fctWriteMultipleCoils = 15;
    private const byte fctWriteMultipleRegister = 16;
    private const byte fctReadWriteMultipleRegister = 23;

    public delegate void ResponseData(ushort id, byte unit, byte function, byte[] data);
    public delegate void ExceptionData(ushort id, byte unit, byte function, byte exception);

    // Exception codes
    public const byte excIllegalFunction = 0x01;
    public const byte excIllegalDataAdr = 0x02;
    public const byte excIllegalDataVal = 0x03;
    public const byte excSlaveDeviceFailure = 0x04;
    public const byte excAck = 0x05;
    public const byte excSlaveIsBusy = 0x06;
    public const byte excGatePathUnavailable = 0x0A;
    /// <summary>
    /// Values 253 to 255 sit well above the standard exception codes listed here, so they cannot be
    /// confused with a code sent by a slave.
    /// </summary>
    public const byte excExceptionNotConnected = 253;
    public const byte excExceptionConnectionLost = 254;
    public const byte excExceptionTimeout = 255;
    /// <summary>
    /// A Modbus exception reply echoes the request's function code with the high bit set, so adding
    /// 128 gives the code to expect, e.g. 3 becomes 131.
    /// </summary>
    private const byte excExceptionOffset = 128;
    private const byte excSendFailt = 100;

    /// <summary>
    /// Holds the outcome of the most recent call and is overwritten by each one; MessageOut
    /// receives the same text.
    /// </summary>
    public string modbusStatus;

    #region Public member declarations.

    // Event handlers
    public event ResponseData OnResponseData;
    public event ExceptionData OnException;
    #endregion

    #region Private member variables.
    /// <summary>
    /// Milliseconds, applied to both read and write timeouts. Being static, a change made through
    /// one instance also reaches ports opened later by any other instance.
    /// </summary>
    private static ushort _timeout = 500;
    private static ushort _refresh = 10;
    private bool _connected = false;
    private SerialPort _thePort;
    private byte[] tcpSynClBuffer = new byte[2048];

    #endregion
    //--------------------------------------------------------------
    #region Constructor.
    public MasterRTU()
    {
    }
    //--------------------------------------------------------------
    public MasterRTU(string commPort, int baud)
    {
      try
      {
        // connect can throw, but the exception is swallowed here, so a failed open leaves
        // connected false and only modbusStatus records the failure.
        connect(commPort, baud);
      }
      catch (Exception exc)
      {
        modbusStatus = "Failed at connecting!";
      }
    }
    #endregion
    //---------------------------------------------------------------------    
    #region Communication-related methods methods.

    public ushort timeout
    {
      get 
      {
        return _timeout;
      }
      set 
      {
        _timeout = value;
        // The setter may run before any port exists; the value is then applied when connect
        // creates the port.
        if (_thePort != null)
        {
          _thePort.WriteTimeout = _timeout;
          _thePort.ReadTimeout = _timeout;
        }
      }
    }

    public ushort refresh
    {
      get
      {
        return _refresh;
      }
      set
      {
        _refresh = value;
      }
    }

    public bool connected
    {
      get
      {
        return _connected;
      }
    }

    public void connect(string commPort, int baud)
    {
      /* Check if serial port exists */
      try
      {
        // If the name is not among the listed ports, the method returns without an exception and
        // leaves _connected as it was.
        if (SerialPort.GetPortNames().Contains(commPort))
        {
          /* Attempt to connect to serial port */
          try
          {
            // Closes any port this instance already holds, so reconnecting never leaves the old
            // port open.
            disconnect();
            _thePort = new SerialPort(commPort, baud);
            _thePort.WriteTimeout = _timeout;
            _thePort.ReadTimeout = _timeout;
            _thePort.Open();
            _connected = true;
          }
          catch (Exception exc)
          {
            _connected = false;
            // An IOException rethrown here is caught again by the outer handler, which sets the
            // same flag and rethrows it once more.
            throw exc;
          }
        }
      }
      catch (System.IO.IOException exc)
      {
        _connected = false;
        throw exc;
      }
    }

    public void disconnect()
    {

      if (_thePort != null && _thePort.IsOpen)
      {
        _thePort.Close();
      }

      if (_thePort != null)
      {
        // Reads the real port state after Close rather than assuming false. If no port was ever
        // created, _connected is left unchanged.
        _connected = _thePort.IsOpen;
      }
      
    } // end Disconnect

    /// <summary>
    /// Computes the Modbus CRC-16: it starts at 0xFFFF and shifts each byte in least significant
    /// bit first, using the reflected polynomial 0xA001. For the ASCII bytes "123456789" the result
    /// is 0x4B37.
    /// </summary>
    private byte[] ModRTU_CRC(byte[] buf, int len)
    {
      UInt16 crc = 0xFFFF;

      for (int pos = 0; pos < len; pos++)
      {
        crc ^= buf[pos];                  // XOR byte into least sig. byte of crc

        for (int i = 8; i != 0; i--)
        {    // Loop over each bit
          if ((crc & 0x0001) != 0)
          {      // If the LSB is set
            crc >>= 1;                    // Shift right and XOR 0xA001
            crc ^= 0xA001;
          }
          else                            // Else LSB is not set
            crc >>= 1;                    // Just shift right
        }
      }
      byte[] rtnCRC = new byte[2];
      // The CRC is returned low byte first (index 0 = 0x37, index 1 = 0x4B in the example above),
      // which is the order the frame carries it on the wire.
      rtnCRC[1] = (byte)((crc >> 8) & 0xFF);   // compute crc
      rtnCRC[0] = (byte)(crc & 0xFF);

      return rtnCRC;
    }

    /// <summary>
    /// Fills a request frame whose layout is shared by the read functions. For example, start
    /// 0x0102 is written as byte 2 = 0x01 and byte 3 = 0x02. The CRC covers only bytes 0 to 5 and
    /// goes into the last two slots, so the array needs at least 8 bytes.
    /// </summary>
    private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
    {
      //Array to receive CRC bytes:
      byte[] CRC = new byte[2];

      message[0] = address;
      message[1] = type;
      message[2] = (byte)(start >> 8);
      message[3] = (byte)start;
      message[4] = (byte)(registers >> 8);
      message[5] = (byte)registers;

      CRC = ModRTU_CRC(message, 6);
      message[message.Length - 2] = CRC[0];
      message[message.Length - 1] = CRC[1];


    }
    // returns false for CRC error
    // returns true for correct CRC
    private bool CheckResponse(byte[] response)
    {
      byte[] CRC = new byte[2];

      // The last two bytes of the reply are taken as its CRC, so the reply must hold at least two
      // bytes.
      CRC = ModRTU_CRC(response, response.Length - 2);
      if (CRC[0] == response[response.Length - 2] && CRC[1] == response[response.Length - 1])
      {
        return true;
      }
      else
        return false;

    }


    // reads incomming data in bytes, blocks from returning until get all data
    private void GetResponse(ref byte[] response)
    {
      // Each ReadByte honours ReadTimeout, so a slave that sends fewer bytes than expected causes
      // an exception that the calling method catches.
      for (int k = 0; k < response.Length; k++)
        response[k] = (byte)_thePort.ReadByte();
    }
   
    // unit == SLAVE ID
    // startAddress == starting address
    // numberOfInputs == number of inputs to read
    // values[] holds values read
    public bool ReadDiscreteInputs(byte unit, ushort startAddress, ushort numberOfInputs, ref byte[] values)
    {

      if (_thePort != null && _thePort.IsOpen)
      {
        // Drops any stale bytes so that the reply read next starts with this request's answer.
        _thePort.DiscardOutBuffer();
        _thePort.DiscardInBuffer();

        // declare variables:
        byte[] message = new byte[8];
        // Discrete inputs are packed 8 per byte, rounded up. With 10 inputs the reply is 5 + 2 = 7
        // bytes: address, function, byte count, 2 data bytes and 2 CRC bytes.
        byte[] retVal = new byte[5 + (numberOfInputs + 7) / 8];

        BuildMessage(unit, fctReadDiscreteInputs, startAddress, numberOfInputs, ref message);
        
        try
        {
          _thePort.Write(message, 0, message.Length);
          GetResponse(ref retVal);
        }
        catch (Exception exc)
        {
          modbusStatus = "Error in read event: " + exc.Message;
          if (MessageOut != null)
            MessageOut(this, modbusStatus);
          return false;
        }

        if (CheckResponse(retVal))
        {
          // Copies only the packed data bytes, which start after the address, function and
          // byte-count bytes, so values must hold at least (numberOfInputs + 7) / 8 bytes.
          for (int i = 0; i < (retVal.Length - 5); i++)
            values[i] = retVal[i + 3];
          modbusStatus = "Read successful";

          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        if (MessageOut != null)
          MessageOut(this, modbusStatus);

        return false;
      }

    } // end ReadDiscreteInputs

    public bool SendFc3(byte address, ushort start, ushort registers, ref short[] values)
    {
      if (_thePort != null && _thePort.IsOpen)
      {
        _thePort.DiscardOutBuffer();
        _thePort.DiscardInBuffer();

        // declare variables:
        byte[] message = new byte[8];
        // Each register takes two bytes, so 3 registers give a reply of 5 + 6 = 11 bytes.
        byte[] retVal = new byte[5 + 2 * registers];

        BuildMessage(address, fctReadHoldingRegister, start, registers, ref message);

        try
        {
          _thePort.Write(message, 0, message.Length);
          GetResponse(ref retVal);
        }
        catch (Exception exc)
        {
          modbusStatus = "Error in read event: " + exc.Message;
          if (MessageOut != null)
            MessageOut(this, modbusStatus);
          return false;
        }

        if (CheckResponse(retVal))
        {
          // Combines each big-endian byte pair into a short. For example, 0x01 and 0x2C give 300,
          // and a high byte of 0x80 or more gives a negative value.
          for (int i = 0; i < ((retVal.Length - 5) / 2); i++)
          {
            values[i] = retVal[(2 * i) + 3];
            values[i] = (short)(values[i] << 8);
            values[i] += retVal[(2 * i) + 4];
          }
          modbusStatus = "Read successful";

          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        if (MessageOut != null)
          MessageOut(this, modbusStatus);

        return false;
      }
    }
    
    public bool ReadInputRegisters(byte unit, ushort startAddress, ushort numberOfInputs, ref byte[] values)
    {
      if (_thePort != null && _thePort.IsOpen)
      {
        _thePort.DiscardOutBuffer();
        _thePort.DiscardInBuffer();

        // declare variables:
        byte[] message = new byte[8];
        // The reply length follows the same rule as function 3: 2 bytes per register plus 5 bytes
        // of framing.
        byte[] retVal = new byte[5 + numberOfInputs * 2];

        BuildMessage(unit, fctReadInputRegister, startAddress, numberOfInputs, ref message);

        try
        {
          _thePort.Write(message, 0, message.Length);
          GetResponse(ref retVal);
        }
        catch (Exception exc)
        {
          modbusStatus = "Error in read event: " + exc.Message;
          if (MessageOut != null)
            MessageOut(this, modbusStatus);
          return false;
        }
        if (CheckResponse(retVal))
        {
          // Copies raw bytes rather than combined words, so values needs 2 * numberOfInputs bytes,
          // each register high byte first.
          for (int i = 0; i < (retVal.Length - 5); i++)
            values[i] = retVal[i + 3];
          modbusStatus = "Read successful";

          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";
        if (MessageOut != null)
          MessageOut(this, modbusStatus);

        return false;
      }
    }

    public bool WriteSingleRegister(byte unit, ushort startAddress, byte [] values)
    {
      if (_thePort != null && _thePort.IsOpen)
      {
        _thePort.DiscardOutBuffer();
        _thePort.DiscardInBuffer();
        // declare variables:
        byte[] message = new byte[8];
        // The reply to this function is 8 bytes, the same size as the request frame.
        byte[] retVal = new byte[8];
        byte[] CRC = new byte[2];

        message[0] = unit;
        message[1] = fctWriteSingleRegister;
        message[2] = (byte)(startAddress >> 8);
        message[3] = (byte)startAddress;
        // The caller provides the register value already split, with values[0] as the high byte
        // and values[1] as the low byte.
        message[4] = values[0];
        message[5] = values[1];
        
        CRC = ModRTU_CRC(message, (message.Length - 2));
        message[message.Length - 2] = CRC[0];
        message[message.Length - 1] = CRC[1];
       
        
        try
        {
          _thePort.Write(message, 0, message.Length);
          GetResponse(ref retVal);
        }
        catch (Exception exc)
        {
          modbusStatus = "Error in write event: " + exc.Message;
          if (MessageOut != null)
            MessageOut(this, modbusStatus);
          return false;
        }
        // Success depends only on the reply's CRC; the echoed address and value are not compared
        // with what was sent.
        if (CheckResponse(retVal))
        {
          modbusStatus = "Write successful";

          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return true;
        }
        else
        {
          modbusStatus = "CRC error";
          if (MessageOut != null)
            MessageOut(this, modbusStatus);

          return false;
        }
      }
      else
      {
        modbusStatus = "Serial port not open";

        if (MessageOut != null)
          MessageOut(this, modbusStatus);
        return false;
      }
    }
    /// <summary>
    /// Raised after every call with the text just stored in modbusStatus; the sender is this
    /// instance.
    /// </summary>
    public event MessageEventHandler MessageOut;
    public delegate void MessageEventHandler(object sender, string e);
    #endregion
  }
}
