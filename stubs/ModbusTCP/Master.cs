// Stand-in for the Modbus TCP client library (namespace ModbusTCP, class Master) that clsEthernet
// was written against. No registry serves that library, so this is a small working client with
// only the members clsEthernet calls: it really talks Modbus TCP (MBAP header + PDU) over a socket.
using System;
using System.IO;
using System.Net.Sockets;

namespace ModbusTCP
{
  public class Master
  {
    private const byte fctReadInputRegister = 4;
    private const byte fctWriteSingleRegister = 6;
    private const int _timeout = 500;   // ms, as MasterRTU

    private TcpClient _client;

    public Master()
    {
    }

    public bool connected
    {
      get
      {
        return (_client != null && _client.Connected);
      }
    }

    // A failure throws (clsTestingEngine.main reports it)
    public void connect(string ip, ushort port)
    {
      _client = new TcpClient();
      _client.ReceiveTimeout = _timeout;
      _client.SendTimeout = _timeout;
      _client.Connect(ip, port);
    }

    public void disconnect()
    {
      if (_client != null)
      {
        _client.Close();
        _client = null;
      }
    }

    // values gets the register data alone, each register high byte first; null on an exception reply or no reply
    public void ReadInputRegister(ushort id, byte unit, ushort startAddress, ushort numInputs, ref byte[] values)
    {
      byte[] reply = Exchange(id, unit, fctReadInputRegister, startAddress, numInputs);
      if (reply == null || reply[0] != fctReadInputRegister || reply.Length < 2 + 2 * numInputs)
      {
        values = null;
        return;
      }
      values = new byte[2 * numInputs];
      Array.Copy(reply, 2, values, 0, values.Length);
    }

    // values[0] is the register's high byte, values[1] its low byte
    public void WriteSingleRegister(ushort id, byte unit, ushort startAddress, byte[] values)
    {
      Exchange(id, unit, fctWriteSingleRegister, startAddress, (ushort)((values[0] << 8) | values[1]));
    }

    // Sends one request and returns the reply's PDU (function code first), or null when none came
    private byte[] Exchange(ushort id, byte unit, byte function, ushort address, ushort value)
    {
      byte[] request = { (byte)(id >> 8), (byte)id, 0, 0, 0, 6, unit, function,
                         (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
      try
      {
        NetworkStream stream = _client.GetStream();
        stream.Write(request, 0, request.Length);

        byte[] header = new byte[7];
        stream.ReadExactly(header, 0, header.Length);
        byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
        stream.ReadExactly(pdu, 0, pdu.Length);
        return (pdu.Length > 0 ? pdu : null);
      }
      catch (IOException)
      {
        return null;
      }
    }
  }
}
