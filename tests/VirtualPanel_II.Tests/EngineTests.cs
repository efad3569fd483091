using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Stubs;
using Xunit;

// clsTestingEngine is static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualPanel_II.Tests
{
    // Each job through clsTestingEngine.main, started as MainWindow.swCommPort_Toggled starts it,
    // against the compressor stand-in (stubs/Compressor). The serial links need tests/run.sh's socat pair.
    public class EngineTests
    {
        private const string CompressorPort = "/dev/ttyS-compressor";
        private const string PanelPort = "/dev/ttyS-panel";

        // Readings that a float holds exactly
        private static Compressor Readings()
        {
            // Warnings and Alarms keep their zero defaults here, so only the message test sets
            // them.
            return new Compressor
            {
                OperatingState = OperatingState.OSRecovered_From_Error, CoolantIn = 21.5, CoolantOut = 26.5, Oil = 38.5, Helium = 49.5,
                LowPressure = 95.5, LowPressureAverage = 95, HighPressure = 290.5, HighPressureAverage = 290,
                DeltaPressure = 195, MotorCurrent = 12.75, HoursOfOperation = 1234.5, PressureScale = 1, TempScale = 2
            };
        }

        private static clsConnectionInformation Ethernet(string ip)
        {
            return new clsConnectionInformation { ConnectionType = CONNECTION_TYPE.ETHERNET, IPAddress = ip };
        }

        private static clsConnectionInformation Serial(bool useSMDP)
        {
            return new clsConnectionInformation
            {
                ConnectionType = CONNECTION_TYPE.SERIAL, CommPort = PanelPort, Baud = 115200, ID = 16, UseSMDP = useSMDP
            };
        }

        // Serves the compressor over Modbus TCP on 127.0.0.1:502 while the test runs
        private static void WithTcpCompressor(Compressor compressor, Action test)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 502);
            // The listener is started before the test runs, so the engine's first connect already
            // finds something listening.
            listener.Start();
            Task server = Task.Run(() => compressor.ServeTcp(listener));
            try
            {
                test();
            }
            finally
            {
                // Stopping the listener makes AcceptTcpClient throw, and ServeTcp returns. The
                // Wait is bounded so that a server still blocked on a read cannot hang the test
                // run.
                listener.Stop();
                server.Wait(5000);
            }
        }

        // Serves the compressor on the socat pair's far end while the test runs
        private static void WithSerialCompressor(Action<SerialPort> serve, Action test)
        {
            SerialPort port = new SerialPort(CompressorPort, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            Task server = Task.Run(() => serve(port));
            try
            {
                test();
            }
            finally
            {
                // Closing the port makes the pending ReadByte throw. Once the port is closed, the
                // serve loops' when-filter accepts any exception, so the server task ends.
                port.Close();
                server.Wait(5000);
            }
        }

        // Runs main until onStatus says it has seen enough (or main ends by itself); returns the messages given
        private static List<clsMessageEventArgs> RunEngine(clsConnectionInformation connectionInfo, Func<clsCompressorStatus, bool> onStatus)
        {
            List<clsMessageEventArgs> messages = new List<clsMessageEventArgs>();
            // Message can be raised on the engine task while the list is in use, hence the lock.
            clsTestingEngine.MessageEventHandler messageHandler = (sender, e) => { lock (messages) messages.Add(e); };
            clsTestingEngine.CompressorStatusEventHandler statusHandler = (sender, e) =>
            {
                if (onStatus(e))
                {
                    // Clearing the flag is how main is asked to stop; whether it did is seen
                    // through engine.Wait in the code below.
                    clsTestingEngine.TestThreadActive = false;
                }
            };
            clsTestingEngine.Message += messageHandler;
            clsTestingEngine.CompressorStatus += statusHandler;
            try
            {
                // The flag is set before main starts. In the port test, the delayed task that
                // clears it is scheduled before this line but fires two seconds later.
                clsTestingEngine.TestThreadActive = true;
                Task engine = Task.Run(() => clsTestingEngine.main(connectionInfo));
                bool ended = engine.Wait(TimeSpan.FromSeconds(30));
                // The flag is cleared even after a timeout, and main gets five more seconds to
                // stop before the assert fails. Without this, a hung engine would keep running
                // into the next test, which uses the same static state.
                clsTestingEngine.TestThreadActive = false;
                engine.Wait(TimeSpan.FromSeconds(5));
                Assert.True(ended, "clsTestingEngine.main did not end");
            }
            finally
            {
                clsTestingEngine.Message -= messageHandler;
                clsTestingEngine.CompressorStatus -= statusHandler;
            }
            return messages;
        }

        // Reads, presses ON until the compressor reports running, then OFF until it reports stopped
        private static List<clsCompressorStatus> ReadStartStop(clsConnectionInformation connectionInfo)
        {
            List<clsCompressorStatus> seen = new List<clsCompressorStatus>();
            RunEngine(connectionInfo, status =>
            {
                // The first status is always kept. After that a status is kept only if it shows
                // the state being waited for. With one status seen, only Running true is kept
                // (after ON). With two seen, only Running false is kept (after OFF). Polls made
                // before a command takes effect are skipped.
                if (seen.Count == 0 || status.Running == (seen.Count == 1))
                {
                    seen.Add(status);
                    if (seen.Count == 1)
                    {
                        // The commands are called from inside the status handler, so they run on
                        // the engine's task between polls.
                        clsTestingEngine.TurnTheCompressorON();
                    }
                    else if (seen.Count == 2)
                    {
                        clsTestingEngine.TurnTheCompressorOFF();
                    }
                }
                return seen.Count == 3;
            });
            // This fails if main ended by itself before the third state was seen.
            Assert.Equal(3, seen.Count);
            return seen;
        }

        private static void AssertStartStop(List<clsCompressorStatus> seen, Compressor compressor)
        {
            Assert.False(seen[0].Running);
            Assert.True(seen[1].Running);
            Assert.Equal(OperatingState.OSRunning_Normally, seen[1].OperatingState);
            Assert.False(seen[2].Running);
            Assert.Equal(OperatingState.OSReady_To_Start, seen[2].OperatingState);
            Assert.False(compressor.Running);
        }

        private static void AssertModbusReadings(clsCompressorStatus status)
        {
            // The comparisons are exact because the readings pass through a float in Register
            // without losing anything.
            Assert.Equal(OperatingState.OSRecovered_From_Error, status.OperatingState);
            Assert.Equal(21.5, status.CoolantIn);
            Assert.Equal(26.5, status.CoolantOut);
            Assert.Equal(38.5, status.Oil);
            Assert.Equal(49.5, status.Helium);
            Assert.Equal(95.5, status.LowPressure);
            Assert.Equal(95, status.LowPressureAverage);
            Assert.Equal(290.5, status.HighPressure);
            Assert.Equal(290, status.HighPressureAverage);
            Assert.Equal(195, status.DeltaPressure);
            Assert.Equal(12.75, status.MotorCurrent);
            Assert.Equal(1234.5, status.HoursOfOperation);
            Assert.Equal(1, status.PressureScale);
            Assert.Equal(2, status.TempScale);
        }

        [Fact]
        public void Ethernet_ReadsTheCompressorAndStartsAndStopsIt()
        {
            Compressor compressor = Readings();
            List<clsCompressorStatus> seen = null;
            // seen is assigned inside the lambda and read only after WithTcpCompressor has stopped
            // the server.
            WithTcpCompressor(compressor, () => seen = ReadStartStop(Ethernet("127.0.0.1")));

            AssertModbusReadings(seen[0]);
            AssertStartStop(seen, compressor);
        }

        [Fact]
        public void SerialModbus_ReadsTheCompressorAndStartsAndStopsIt()
        {
            Compressor compressor = Readings();
            List<clsCompressorStatus> seen = null;
            WithSerialCompressor(port => compressor.ServeRtu(port, 16), () => seen = ReadStartStop(Serial(false)));

            AssertModbusReadings(seen[0]);
            AssertStartStop(seen, compressor);
        }

        // The far end answers a read of eight discrete inputs: id 16, function 2, one byte (inputs 1 and 3 on), CRC
        [Fact]
        public void SerialModbus_ReadDiscreteInputs_TakesTheOneByteReply()
        {
            byte[] values = new byte[1];
            bool read = false;
            WithSerialCompressor(port =>
            {
                // The far end reads the 8 request bytes without checking them and then writes the
                // canned reply.
                for (int i = 0; i < 8; i++)
                {
                    port.ReadByte();
                }
                port.Write(new byte[] { 0x10, 0x02, 0x01, 0x05, 0x64, 0xB7 }, 0, 6);
            }, () =>
            {
                // MasterRTU is used directly here, not through main, so this tests only its
                // handling of a reply that has one data byte.
                ModbusRTU.MasterRTU master = new ModbusRTU.MasterRTU(PanelPort, 115200);
                read = master.ReadDiscreteInputs(16, 0, 8, ref values);
                master.disconnect();
            });

            Assert.True(read);
            // 0x05 has bits 0 and 2 set, which are inputs 1 and 3, as the comment on the test
            // says.
            Assert.Equal(0x05, values[0]);
        }

        [Fact]
        public void Serial_PortNotThere_TriesAgainEveryHalfSecond()
        {
            clsConnectionInformation connectionInfo = Serial(false);
            // A port name that does not exist, so each attempt to open it fails.
            connectionInfo.CommPort = "/dev/ttyS-none";
            TimeSpan cpuBefore = Process.GetCurrentProcess().TotalProcessorTime;
            // Nothing else ends this run, since no status ever comes and the callback below is
            // never called; this task clears the flag after two seconds.
            Task.Delay(2000).ContinueWith(t => clsTestingEngine.TestThreadActive = false);
            RunEngine(connectionInfo, status => true);

            TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime - cpuBefore;
            // The whole process's CPU time over the roughly two-second run must stay under one
            // second. A main that retried the open without pausing would use close to the whole
            // run.
            Assert.True(cpu < TimeSpan.FromSeconds(1), "main spun for " + cpu);
        }

        [Fact]
        public void SerialSMDP_ReadsTheCompressorInFahrenheitAndStartsAndStopsIt()
        {
            Compressor compressor = Readings();
            // A negative reading tests the signed 4-byte SMDP value: SmdpValue sends -15 tenths,
            // and -1.5 °C is 29.3 °F.
            compressor.CoolantIn = -1.5;
            List<clsCompressorStatus> seen = null;
            // A clsSMDP that has only been constructed must not report itself as connected.
            Assert.False(new clsSMDP(Serial(true)).IsConnected);
            WithSerialCompressor(port => compressor.ServeSmdp(port, 16), () => seen = ReadStartStop(Serial(true)));

            // SMDP sends Celsius in tenths, and the engine's values are Fahrenheit. For example,
            // CoolantOut 26.5 gives 265 tenths, and 26.5 × 9 / 5 + 32 = 79.7.
            Assert.Equal(29.3, seen[0].CoolantIn, 3);
            Assert.Equal(79.7, seen[0].CoolantOut, 3);
            Assert.Equal(101.3, seen[0].Oil, 3);
            Assert.Equal(121.1, seen[0].Helium, 3);
            // Pressures come through in tenths, unconverted.
            Assert.Equal(95.5, seen[0].LowPressure, 3);
            Assert.Equal(290.5, seen[0].HighPressure, 3);
            // SmdpValue rounds the motor current to a whole number, so 12.75 arrives as 13.
            Assert.Equal(13, seen[0].MotorCurrent);
            Assert.Equal(OperatingState.OSReady_To_Start, seen[0].OperatingState);
            AssertStartStop(seen, compressor);
        }

        [Fact]
        public void SerialSMDP_NoAnswer_WarnsAndReportsNoReadings()
        {
            int statuses = 0;
            List<clsMessageEventArgs> messages = null;
            // The run has no other end, because no status comes. This handler is added before
            // RunEngine adds its own, and it ends the loop at the first warning.
            clsTestingEngine.MessageEventHandler stopOnWarning = (sender, e) =>
            {
                if (e.Urgency == MessageUrgency.Warning)
                {
                    clsTestingEngine.TestThreadActive = false;
                }
            };
            clsTestingEngine.Message += stopOnWarning;
            try
            {
                // The far end opens the port but never reads or answers it. The status callback
                // counts any status and would end the run at the first one.
                WithSerialCompressor(port => { }, () => messages = RunEngine(Serial(true), status => ++statuses > 0));
            }
            finally
            {
                clsTestingEngine.Message -= stopOnWarning;
            }

            // No status may have been reported while the compressor stayed silent.
            Assert.Equal(0, statuses);
            Assert.Contains(messages, m => m.Urgency == MessageUrgency.Warning && m.Message == "The compressor did not answer");
        }

        [Fact]
        public void Messages_AlarmsThenWarningsThenTheStateText()
        {
            Compressor compressor = Readings();
            // The first poll reads Alarms as -3. The callback then clears it, so later polls see
            // no alarms.
            compressor.Alarms = -3;
            int polls = 0;
            List<clsMessageEventArgs> messages = null;
            WithTcpCompressor(compressor, () => messages = RunEngine(Ethernet("127.0.0.1"), status =>
            {
                polls++;
                compressor.Alarms = 0;
                // Only the second poll sees warnings (-12). The state is running normally from the
                // second poll on, and the third status ends the run.
                compressor.Warnings = (polls == 1) ? -12 : 0;
                compressor.OperatingState = OperatingState.OSRunning_Normally;
                return polls == 3;
            }));

            // Every non-general message is kept, but of the general ones only the state text.
            // Connection messages and other general ones cannot change the comparison.
            List<(string, MessageUrgency)> decided = messages
                .Where(m => m.Urgency != MessageUrgency.General || m.Message == "Running Normally")
                .Select(m => (m.Message, m.Urgency)).ToList();
            // The match is exact, so each message must appear once and in this order: the alarm
            // text from poll 1, the warning text from poll 2, then the state text.
            Assert.Equal(new List<(string, MessageUrgency)>
            {
                ("Coolant In Low, Coolant In High", MessageUrgency.Urgent),
                ("Coolant Out Low, Coolant Out High", MessageUrgency.Warning),
                ("Running Normally", MessageUrgency.General)
            }, decided);
        }

        [Fact]
        public void Logging_WritesCsvRowsEverySecondIntoTheFileShown()
        {
            Compressor compressor = Readings();
            compressor.OperatingState = OperatingState.OSRunning_Normally;
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vp_" + Guid.NewGuid().ToString("N"))).FullName;
            List<string> files = new List<string>();
            // These are static settings. Setting DoLogging true after the interval and the folder
            // makes the first file's name available at once, for the line after.
            clsTestingEngine.LoggingIntervalInSeconds = 1;
            clsTestingEngine.LoggingDir = dir;
            clsTestingEngine.DoLogging = true;
            files.Add(clsTestingEngine.LoggingDir + "\\" + clsTestingEngine.LogFileName);
            int polls = 0;
            try
            {
                WithTcpCompressor(compressor, () => RunEngine(Ethernet("127.0.0.1"), status =>
                {
                    // At poll 3 logging is switched off and on again, and the new name is taken
                    // from the same properties.
                    if (++polls == 3)
                    {
                        // Logging turned off and on again: a new file, the one the menu now shows
                        clsTestingEngine.DoLogging = false;
                        clsTestingEngine.DoLogging = true;
                        files.Add(clsTestingEngine.LoggingDir + "\\" + clsTestingEngine.LogFileName);
                    }
                    return polls == 6;
                }));

                Assert.NotEqual(files[0], files[1]);
                string[] first = File.ReadAllLines(files[0]);
                string[] second = File.ReadAllLines(files[1]);
                // Each file holds a header line plus its rows. The first file has one row and the
                // second has two.
                Assert.Equal(2, first.Length);
                Assert.Equal(3, second.Length);
                foreach (string[] log in new[] { first, second })
                {
                    Assert.Equal("Time,Low Pressure,High Pressure,Coolant In,Coolant Out,Oil,Helium,Motor Current,State", log[0]);
                    // Each row ends with the readings to two decimals and then the state text.
                    // Only the time column before them is not checked.
                    Assert.All(log.Skip(1), row => Assert.EndsWith(",95.50,290.50,21.50,26.50,38.50,49.50,12.75,Running Normally", row));
                }
            }
            finally
            {
                // DoLogging is static and is reset so that later tests do not log. The files are
                // deleted before the folder, which must be empty for Directory.Delete.
                clsTestingEngine.DoLogging = false;
                files.ForEach(File.Delete);
                Directory.Delete(dir);
            }
        }

        [Fact]
        public void Ethernet_NothingListening_ReportsTheErrorAndEndsTheLoop()
        {
            int loopsEnded = 0;
            clsTestingEngine.GeneralEventHandler endedHandler = sender => loopsEnded++;
            clsTestingEngine.TestLoopEnded += endedHandler;
            List<clsMessageEventArgs> messages;
            try
            {
                messages = RunEngine(Ethernet("127.0.0.2"), status => true);
            }
            finally
            {
                clsTestingEngine.TestLoopEnded -= endedHandler;
            }

            // The connect failure is reported as an urgent message that begins with "Error: ".
            Assert.Contains(messages, m => m.Urgency == MessageUrgency.Urgent && m.Message.StartsWith("Error: "));
            // main must also raise TestLoopEnded when it ends after the error.
            Assert.True(loopsEnded > 0);
        }

        [Fact]
        public void LoggingDir_NotWritable_WarnsAndKeepsTheOldFolder()
        {
            string before = clsTestingEngine.LoggingDir;
            List<clsMessageEventArgs> messages = new List<clsMessageEventArgs>();
            // The setter raises its warning on this thread, so no lock is needed.
            clsTestingEngine.MessageEventHandler messageHandler = (sender, e) => messages.Add(e);
            clsTestingEngine.Message += messageHandler;
            try
            {
                // A folder that does not exist counts as one without write access.
                clsTestingEngine.LoggingDir = Path.Combine(Path.GetTempPath(), "vp_missing_" + Guid.NewGuid().ToString("N"));
            }
            finally
            {
                clsTestingEngine.Message -= messageHandler;
            }

            clsMessageEventArgs warning = Assert.Single(messages);
            Assert.Equal("You don't have write access to that directory.", warning.Message);
            Assert.Equal(MessageUrgency.Warning, warning.Urgency);
            // The rejected folder is not stored, and LoggingDir keeps its earlier value.
            Assert.Equal(before, clsTestingEngine.LoggingDir);
        }
    }
}
