// Stand-in for the helium compressor's digital panel, the one device that Virtual Panel II talks to.
// Not a rebuild of the device: it answers exactly what clsEthernet (Modbus TCP), clsSerialModbus /
// MasterRTU (Modbus RTU) and clsSMDP (SMDP) send, from the readings it is given, and nothing more.
//   Compressor tcp [Name=value ...]                          Modbus TCP server on 127.0.0.1:502
//   Compressor rtu <serial port> [baud] [id] [Name=value ...] Modbus RTU slave (115200, id 16)
//   Compressor smdp <serial port> [baud] [id] [Name=value ...] SMDP responder (115200, id 16)
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Stubs
{
    public class Compressor
    {
        public int OperatingState = 0;
        public bool Running = false;
        public double Warnings = 0;
        public double Alarms = 0;
        public double CoolantIn = 0;
        public double CoolantOut = 0;
        public double Oil = 0;
        public double Helium = 0;
        public double LowPressure = 0;
        public double LowPressureAverage = 0;
        public double HighPressure = 0;
        public double HighPressureAverage = 0;
        public double DeltaPressure = 0;
        public double MotorCurrent = 0;
        public double HoursOfOperation = 0;
        public int PressureScale = 0;
        public int TempScale = 0;

        public static void Main(string[] args)
        {
            Compressor theCompressor = new Compressor();
            foreach (string arg in args.Where(a => a.Contains('=')))
            {
                string[] nameValue = arg.Split('=', 2);
                System.Reflection.FieldInfo field = typeof(Compressor).GetField(nameValue[0]);
                field.SetValue(theCompressor, Convert.ChangeType(nameValue[1], field.FieldType, CultureInfo.InvariantCulture));
            }
            string[] words = args.Where(a => !a.Contains('=')).ToArray();
            if (words.Length > 0 && words[0] == "tcp")
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 502);
                listener.Start();
                Console.WriteLine("Modbus TCP on 127.0.0.1:502");
                theCompressor.ServeTcp(listener);
            }
            else if (words.Length > 1 && (words[0] == "rtu" || words[0] == "smdp"))
            {
                SerialPort thePort = new SerialPort(words[1], words.Length > 2 ? int.Parse(words[2]) : 115200, Parity.None, 8, StopBits.One);
                byte id = words.Length > 3 ? byte.Parse(words[3]) : (byte)16;
                thePort.Open();
                Console.WriteLine("{0} on {1}, id {2}", words[0], words[1], id);
                if (words[0] == "rtu")
                {
                    theCompressor.ServeRtu(thePort, id);
                }
                else
                {
                    theCompressor.ServeSmdp(thePort, id);
                }
            }
            else
            {
                Console.WriteLine("usage: Compressor tcp | rtu <port> [baud] [id] | smdp <port> [baud] [id], then Name=value ...");
            }
        }

        #region Readings and commands

        // Input register at a Modbus address (address 1 is the first); a float takes two, low 16 bits first
        private ushort Register(int address)
        {
            double[] floats = { Warnings, Alarms, CoolantIn, CoolantOut, Oil, Helium, LowPressure, LowPressureAverage,
                                HighPressure, HighPressureAverage, DeltaPressure, MotorCurrent, HoursOfOperation };
            if (address == 1) return (ushort)OperatingState;
            if (address == 2) return (ushort)(Running ? 1 : 0);
            if (address >= 3 && address <= 28)
            {
                uint bits = BitConverter.SingleToUInt32Bits((float)floats[(address - 3) / 2]);
                return (ushort)((address - 3) % 2 == 0 ? bits & 0xFFFF : bits >> 16);
            }
            if (address == 29) return (ushort)PressureScale;
            if (address == 30) return (ushort)TempScale;
            return 0;
        }

        private void SetRunning(bool running)
        {
            Running = running;
            OperatingState = running ? 3 : 0;
            Console.WriteLine(running ? "Compressor started" : "Compressor stopped");
        }

        // Answers a Modbus request PDU: function 4 reads input registers, function 6 writes register 1
        private byte[] ModbusAnswer(byte function, int address, int value)
        {
            if (function == 4)
            {
                // Any count is answered, with zeros for addresses outside 1 to 30. By the Modbus
                // standard, a server replies with exception code 3 for a count outside 1 to 125
                // and code 2 for addresses it does not hold.
                byte[] answer = new byte[2 + 2 * value];
                answer[0] = function;
                answer[1] = (byte)(2 * value);
                for (int i = 0; i < value; i++)
                {
                    ushort register = Register(address + i);
                    answer[2 + 2 * i] = (byte)(register >> 8);
                    answer[3 + 2 * i] = (byte)register;
                }
                return answer;
            }
            if (function == 6)
            {
                if (address == 1 && (value == 0x0001 || value == 0x00FF))
                {
                    SetRunning(value == 0x0001);
                }
                return new byte[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            }
            return new byte[] { (byte)(function | 0x80), 1 };  // illegal function
        }

        #endregion

        #region Modbus TCP

        // Takes connections one after another until the listener is stopped
        public void ServeTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] header = new byte[7];
                        while (true)
                        {
                            stream.ReadExactly(header, 0, 7);
                            byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                            stream.ReadExactly(pdu, 0, pdu.Length);
                            byte[] answer = ModbusAnswer(pdu[0], (pdu[1] << 8) | pdu[2], (pdu[3] << 8) | pdu[4]);
                            byte[] reply = new byte[7 + answer.Length];
                            Array.Copy(header, reply, 4);
                            reply[4] = (byte)((answer.Length + 1) >> 8);
                            reply[5] = (byte)(answer.Length + 1);
                            reply[6] = header[6];
                            Array.Copy(answer, 0, reply, 7, answer.Length);
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (IOException)
                    {
                        // the program disconnected
                    }
                }
            }
        }

        #endregion

        #region Modbus RTU

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        // Answers 8-byte requests to its own id until the port is closed
        public void ServeRtu(SerialPort port, byte id)
        {
            byte[] request = new byte[8];
            try
            {
                while (true)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        request[i] = (byte)port.ReadByte();
                    }
                    if (Crc16(request, 6) != (request[6] | (request[7] << 8)))
                    {
                        port.DiscardInBuffer();  // out of step: start again with the next request
                        continue;
                    }
                    if (request[0] != id)
                    {
                        continue;
                    }
                    byte[] answer = ModbusAnswer(request[1], (request[2] << 8) | request[3], (request[4] << 8) | request[5]);
                    byte[] reply = new byte[answer.Length + 3];
                    reply[0] = id;
                    Array.Copy(answer, 0, reply, 1, answer.Length);
                    ushort crc = Crc16(reply, reply.Length - 2);
                    reply[reply.Length - 2] = (byte)crc;
                    reply[reply.Length - 1] = (byte)(crc >> 8);
                    port.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || !port.IsOpen)
            {
                // the port was closed
            }
        }

        #endregion

        #region SMDP

        // The 4-byte value an SMDP query asks for: hash and index as clsSMDP sends them
        private int SmdpValue(int hash, int index)
        {
            double[] temperatures = { CoolantIn, CoolantOut, Helium, Oil };
            double[] pressures = { HighPressure, LowPressure };
            switch (hash)
            {
                case 0x0D8F: return (int)Math.Round(temperatures[index] * 10);  // tenths of a degree Celsius
                case 0xAA50: return (int)Math.Round(pressures[index] * 10);
                case 0x638B: return (int)Math.Round(MotorCurrent);
                case 0x5F95: return Running ? 1 : 0;
                default: return 0;
            }
        }

        // Bytes sent as 0x07 0x30 / 0x07 0x31 / 0x07 0x32
        private static readonly byte[] Stuffed = { 0x02, 0x0D, 0x07 };

        private static byte[] SmdpPacket(byte[] payload)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(0x02);
            foreach (byte b in payload)
            {
                if (Array.IndexOf(Stuffed, b) >= 0)
                {
                    packet.WriteByte(0x07);
                    packet.WriteByte((byte)(0x30 + Array.IndexOf(Stuffed, b)));
                }
                else
                {
                    packet.WriteByte(b);
                }
            }
            int sum = payload.Sum(b => b) % 256;
            packet.WriteByte((byte)(0x30 + (sum >> 4)));
            packet.WriteByte((byte)(0x30 + (sum & 0x0F)));
            packet.WriteByte(0x0D);
            return packet.ToArray();
        }

        // Answers queries to its own id and applies the start / stop commands until the port is closed
        public void ServeSmdp(SerialPort port, byte id)
        {
            try
            {
                while (true)
                {
                    // 0x02, the payload stuffed, two checksum characters, 0x0D
                    while (port.ReadByte() != 0x02) { }
                    MemoryStream payload = new MemoryStream();
                    int b;
                    while ((b = port.ReadByte()) != 0x0D)
                    {
                        payload.WriteByte(b == 0x07 ? Stuffed[port.ReadByte() - 0x30] : (byte)b);
                    }
                    byte[] data = payload.ToArray();
                    if (data.Length < 8 || data[0] != id || data[1] != 0x80)
                    {
                        continue;
                    }
                    int hash = (data[3] << 8) | data[4];
                    if (data[2] == 0x63)
                    {
                        int value = SmdpValue(hash, data[5]);
                        byte[] answer = { data[0], data[1], data[2], data[3], data[4], data[5],
                                          (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
                        byte[] packet = SmdpPacket(answer);
                        port.Write(packet, 0, packet.Length);
                    }
                    else if (data[2] == 0x61 && (hash == 0xD501 || hash == 0xC598))
                    {
                        SetRunning(hash == 0xD501);
                    }
                }
            }
            catch (Exception e) when (e is ObjectDisposedException || !port.IsOpen)
            {
                // the port was closed
            }
        }

        #endregion
    }
}
