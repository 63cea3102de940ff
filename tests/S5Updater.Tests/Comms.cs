using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Land.ModbusTcpCommunications;
using Sys5Comms;
using Xunit;

namespace S5Updater.Tests
{
    /// <summary>
    /// Joins CommsManager to the instrument stand-in as Form1 does, with callbacks run inline.
    /// </summary>
    internal static class Comms
    {
        public static readonly IPAddress Instrument = IPAddress.Parse("10.99.0.2");

        /// <summary>
        /// Starts the comms thread and waits for OnNewConnection, raised once the firmware version
        /// is read.
        /// </summary>
        public static void Connect(IPAddress address = null)
        {
            CommsManager.Init("");
            CommsManager.OnInvokeAction = a => a();
            CommsManager.ipAddress = address ?? Instrument;
            var connected = new ManualResetEventSlim();
            Action raised = connected.Set;
            CommsManager.OnNewConnection += raised;
            CommsManager.StartBGConnectionManager();
            Assert.True(connected.Wait(10000));
            CommsManager.OnNewConnection -= raised;
            Assert.True(CommsManager.isConnected);
        }

        public static void Until(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 20 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Queues an operation and waits for its callback.
        /// </summary>
        public static void Done(Action<Action> operation)
        {
            var done = new ManualResetEventSlim();
            operation(done.Set);
            Assert.True(done.Wait(10000));
        }

        /// <summary>
        /// Starts another instrument stand-in, on this side's own addresses.
        /// </summary>
        public static Process StartInstrument()
        {
            string stub = Path.Combine(App.Dir, "..", "..", "..", "..", "..", "stubs", "instrument.py");
            var process = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + Path.GetTempFileName()) { UseShellExecute = false });
            Until(() =>
            {
                try { using (new TcpClient("127.0.0.1", 502)) return true; }
                catch (SocketException) { return false; }
            });
            return process;
        }

        /// <summary>
        /// The stand-in's output, one line a write.
        /// </summary>
        public static string[] Log()
        {
            return File.ReadAllLines(Environment.GetEnvironmentVariable("S5_INSTRUMENT_LOG"));
        }

        /// <summary>
        /// Reads registers straight from the stand-in.
        /// </summary>
        public static short[] Registers(int start, int count)
        {
            using (var instrument = new ModbusInstrument())
            {
                short[] values;
                Assert.True(instrument.Connect(Instrument).Succeeded);
                Assert.True(instrument.Read((ushort)start, (ushort)count, out values).Succeeded);
                return values;
            }
        }
    }
}
