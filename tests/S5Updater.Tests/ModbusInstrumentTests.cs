/*
 * Tests ModbusInstrument directly. Synchronous reads and writes must be split into requests of at
 * most 110 registers and report failures as statuses. Begin calls return at once and report their
 * outcome through DeviceEvent. A stalled or killed instrument process must not produce wrong data.
 * DeviceEventArgs must turn device exception codes into StatusCode values and text that names the
 * status and the operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Land.ModbusTcpCommunications;
using Xunit;

namespace S5Updater.Tests
{
    [Collection("app")]
    public class ModbusInstrumentTests
    {
        /// <summary>
        /// Multi-line event text is joined with the platform newline.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        [Fact]
        public void ReadsAndWritesInBlocksOf110()
        {
            using (var instrument = new ModbusInstrument())
            {
                Assert.True(instrument.Connect(Comms.Instrument).Succeeded);
                Assert.True(instrument.IsConnected);
                // 250 values cannot go in one request, so the write is split into 110, 110 and 30
                // registers.
                var values = Enumerable.Range(1, 250).Select(i => (short)(i * 100)).ToArray();
                // Counting log lines first means only this test's writes are compared.
                int from = Comms.Log().Length;
                Assert.True(instrument.Write(2000, 250, values).Succeeded);
                Assert.True(instrument.Write(2300, -2).Succeeded);

                short[] back;
                short one;
                Assert.True(instrument.Read(2000, 250, out back).Succeeded);
                Assert.Equal(values, back);
                Assert.True(instrument.Read(2300, out one).Succeeded);
                Assert.Equal(-2, one);
                var writes = Comms.Log().Skip(from)
                    .Select(l => string.Join(" ", l.Split(' ').Take(3)));
                Assert.Equal(new[] { "write 2000 110", "write 2110 110", "write 2220 30", "write 2300 1" }, writes);

                // Register numbers start at 1.
                Assert.Equal(StatusCode.InvalidParameters,
                    Assert.Throws<DeviceException>(() => instrument.Read(0, out one)).EventInformation.StatusCode);
                // The stand-in refuses registers past its bank, with exception code 2.
                var refused = instrument.Read(2990, 20, out back);
                Assert.True(refused.Failed);
                // The failed result's text gives the status message with its code in brackets,
                // then the operation.
                Assert.Equal("The supplied parameters are invalid. (2)" + NL + "Synchronous read of 20 register(s) from address 2990.", refused.ToString("mo", null));

                Assert.True(instrument.Disconnect().Succeeded);
                Assert.False(instrument.IsConnected);
                // After Disconnect a read returns NotConnected as a status instead of throwing.
                Assert.Equal(StatusCode.NotConnected, instrument.Read(2300, out one).StatusCode);
            }
        }

        [Fact]
        public void BeginCallsReportThroughDeviceEvent()
        {
            using (var instrument = new ModbusInstrument())
            {
                var events = new List<DeviceEventArgs>();
                var raised = new AutoResetEvent(false);
                // Each Begin call's outcome comes only through DeviceEvent, so every step waits on
                // the event before checking it.
                instrument.DeviceEvent += (s, e) => { events.Add(e); raised.Set(); };

                Assert.True(instrument.BeginConnect(Comms.Instrument).Succeeded);
                Assert.True(raised.WaitOne(3000));
                Assert.Equal("The operation completed successfully." + NL + "Connection", events.Last().ToString("mo", null));

                Assert.True(instrument.BeginWrite(2400, 2, new short[] { 0x1234, -1 }).Succeeded);
                Assert.True(raised.WaitOne(3000));
                Assert.Equal("Asynchronous write of 2 register(s) to address 2400.", events.Last().ToString("o", null));

                Assert.True(instrument.BeginRead(2400, 2).Succeeded);
                Assert.True(raised.WaitOne(3000));
                Assert.True(events.Last().Succeeded);
                // Data words print as four hex digits, so -1 shows as 0xFFFF.
                Assert.Equal("Asynchronous read of 2 register(s) from address 2400." + NL + "Data: 0x1234 0xFFFF", events.Last().ToString("o", null));

                // BeginRead with only an address reads one register.
                Assert.True(instrument.BeginRead(2401).Succeeded);
                Assert.True(raised.WaitOne(3000));
                Assert.EndsWith("Data: 0xFFFF", events.Last().ToString("o", null));

                Assert.True(instrument.BeginRead(2990, 20).Succeeded);
                Assert.True(raised.WaitOne(3000));
                // ToString with no format gives only the status message.
                Assert.Equal("The supplied parameters are invalid. (2)", events.Last().ToString());
            }
        }

        [Fact]
        public void LateRepliesAndClosedLinksGiveNoWrongData()
        {
            var local = Comms.StartInstrument();
            // Sends a signal through the kill command: STOP freezes the process and CONT resumes
            // it.
            Action<string> signal = s => Process.Start("kill", "-" + s + " " + local.Id).WaitForExit();
            using (var instrument = new ModbusInstrument())
            {
                Assert.True(instrument.Connect(IPAddress.Loopback).Succeeded);
                Assert.True(instrument.Write(2500, 2, new short[] { 111, 222 }).Succeeded);
                // The instrument stalls past the timeout, then answers the request it missed.
                short value;
                signal("STOP");
                // The frozen process makes the read time out as OperationFailed.
                Assert.Equal(StatusCode.OperationFailed, instrument.Read(2500, out value).StatusCode);
                signal("CONT");
                // The pause lets the late reply to the timed-out read arrive. The next read must
                // skip it and return 222 from 2501, not 111 from 2500.
                Thread.Sleep(300);
                Assert.True(instrument.Read(2501, out value).Succeeded);
                Assert.Equal(222, value);

                // The link closes during an asynchronous read.
                var events = new List<DeviceEventArgs>();
                var raised = new AutoResetEvent(false);
                instrument.DeviceEvent += (s, e) => { events.Add(e); raised.Set(); };
                local.Kill();
                local.WaitForExit();
                // BeginRead on the dead link still returns success at once; the failure arrives
                // through the event.
                Assert.True(instrument.BeginRead(2500).Succeeded);
                Assert.True(raised.WaitOne(3000));
                Assert.Equal(StatusCode.OperationFailed, events.Last().StatusCode);
            }
        }

        [Fact]
        public void EventTextNamesTheStatusAndTheOperation()
        {
            // Exception code 2 maps to InvalidParameters and 1 to UnsupportedDeviceOperation. The
            // unknown code 9 falls back to a generic failure that still shows the code.
            var e = new DeviceEventArgs((byte)2, Operation.Read, 100, 2, false, new short[] { 1, -1 });
            Assert.Equal(StatusCode.InvalidParameters, e.StatusCode);
            Assert.Equal("The supplied parameters are invalid. (2)" + NL + "Synchronous read of 2 register(s) from address 100." + NL + "Data: 0x0001 0xFFFF",
                e.ToString("om", null));
            Assert.Equal("The supplied parameters are invalid. (2)", e.ToString("O", null));
            Assert.Equal(StatusCode.UnsupportedDeviceOperation, new DeviceEventArgs((byte)1, Operation.Write, 1, 1).StatusCode);
            Assert.Equal("The operation failed. (9)", new DeviceEventArgs((byte)9, Operation.Write, 1, 1).ToString());
            Assert.Equal("There is no connected instrument." + NL + "Write of 1 register(s) to address 7.",
                new DeviceEventArgs(StatusCode.NotConnected, FunctionCode.WriteSingleRegister, 7, 1).ToString("mo", null));
        }
    }
}
