using System;
using System.Net;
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

        public static void Connect()
        {
            CommsManager.Init("");
            CommsManager.OnInvokeAction = a => a();
            CommsManager.ipAddress = Instrument;
            CommsManager.StartBGConnectionManager();
            for (int i = 0; i < 100 && !CommsManager.isConnected; i++)
                Thread.Sleep(100);
            Assert.True(CommsManager.isConnected);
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
