/*
 * Exercises the static CommsManager against a live Modbus instrument. The areas covered are
 * register map lookups, reads and writes that keep the other half of byte and 32-bit registers,
 * queue order, bit handling, the write log, the monitor window, raw mode, connection loss and
 * reconnect, data logging and image requests. Asynchronous calls get their completion callback
 * from Comms.Done, and Comms.Until polls a condition. Comms.Registers reads the instrument's
 * registers directly, so each assertion can compare CommsManager's view with the device. Every
 * test shares CommsManager's static map, queues and connection, which is why the class stops the
 * connection manager after each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Land.ModbusTcpCommunications;
using Sys5Comms;
using Xunit;

namespace S5Updater.Tests
{
    /// <summary>
    /// Tests in the app collection run one at a time, which matters because every test here changes
    /// the same static map, queue and connection.
    /// </summary>
    [Collection("app")]
    public class CommsManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test and disposes it afterwards, so the background
        /// connection manager is stopped after every test, even one that fails.
        /// </summary>
        public void Dispose()
        {
            CommsManager.StopBGConnectionManager();
        }

        [Fact]
        public void MapsGiveEachHandleItsAddressTypeAndBits()
        {
            // An empty map string gives the default addresses, and every handle must land between
            // register 1 and MaxModbusAddress - 129.
            CommsManager.Init("");
            foreach (System5Address handle in Enum.GetValues(typeof(System5Address)))
                Assert.InRange(CommsManager.GetAddressOf(handle), 1, CommsManager.MaxModbusAddress - 129);
            // Lookup by name ignores case, so "corf" finds the CorF handle.
            Assert.Equal(CommsManager.GetAddressOf(System5Address.CorF), CommsManager.GetAddressOf("corf"));
            // An unknown name gives -1 rather than throwing.
            Assert.Equal(-1, CommsManager.GetAddressOf("NoSuchHandle"));
            // Lookup by number returns every handle sharing that register: both MAC byte handles
            // sit in register 40, with the upper byte listed first.
            Assert.Equal(new[] { System5Address.MACAddress1, System5Address.MACAddress2 }, CommsManager.GetAddressOf(40));
            Assert.True(CommsManager.GetAddressParams(System5Address.MACAddress1).IsUpper);
            Assert.False(CommsManager.GetAddressParams(System5Address.MACAddress2).IsUpper);
            // ResponseT is flagged IsInt, which is why the write test below finds it spread over
            // two registers.
            Assert.True(CommsManager.GetAddressParams(System5Address.ResponseT).IsInt);

            // A bit's address is a number or a register handle.
            var jpeg = CommsManager.GetBitParams(System5BitAddresses.JPEGRequest);
            Assert.Equal(CommsManager.GetAddressOf(System5Address.Requests), jpeg.Address);
            Assert.Equal(1, jpeg.BitNumber);
            // RawMode's bit is given as the fixed register 33, while JPEGRequest's follows
            // wherever Requests maps.
            Assert.Equal(33, CommsManager.GetBitParams(System5BitAddresses.RawMode).Address);
        }

        [Fact]
        public void AMapHandedInIsTheBaseMapUntilInitWithNone()
        {
            // A connection to firmware 1 or later overlays v1 on any base map; start unconnected.
            typeof(CommsManager).GetField("_FWVer", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0.0);
            // Takes the v1 map from the assembly resources and moves Det1Emiss from 30 to 130 and
            // Requests from 22 to 122 by text replacement, so the asserts can tell the map handed
            // in from the default.
            string map = new ResourceManager("S5Updater.Addresses", typeof(CommsManager).Assembly).GetString("v1");
            CommsManager.Init(map.Replace("Det1Emiss,30,", "Det1Emiss,130,").Replace("Requests,22,", "Requests,122,"));
            Assert.Equal(130, CommsManager.GetAddressOf(System5Address.Det1Emiss));
            // The JPEGRequest bit moves to 122 with Requests, showing that bit addresses resolve
            // through the current map.
            Assert.Equal(122, CommsManager.GetBitParams(System5BitAddresses.JPEGRequest).Address);

            // Init with an empty string drops the map handed in, and the defaults 30 and 22 come
            // back.
            CommsManager.Init("");
            Assert.Equal(30, CommsManager.GetAddressOf(System5Address.Det1Emiss));
            Assert.Equal(22, CommsManager.GetBitParams(System5BitAddresses.JPEGRequest).Address);
        }

        [Fact]
        public void ByteAndIntRegistersKeepTheirOtherHalves()
        {
            Comms.Connect();
            // MACAddress3 and MACAddress4 share register 41. Writing 0x41 to the lower handle
            // keeps the 0x5A already held in the upper half, giving 0x5A41.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.MACAddress4, 0x41, d));
            Assert.Equal(0x5A41, Comms.Registers(41, 1)[0]);
            Assert.Equal(0x5A, CommsManager.GetValueOf(System5Address.MACAddress3));
            Assert.Equal(0x41, CommsManager.GetValueOf(System5Address.MACAddress4));
            // Leaves the low byte at 0x12 for the tests that follow.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.MACAddress4, 0x12, d));

            // 0x1FFFF needs 17 bits, so the value spans registers 34 and 35 with the low word
            // first: 0xFFFF reads as the short -1, and the high word is 1.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.ResponseT, 0x1FFFF, d));
            Assert.Equal(new short[] { -1, 1 }, Comms.Registers(34, 2));
            // The read-back must take the low word as unsigned 0xFFFF. If it were sign-extended as
            // -1, combining it with the high word would give -1 instead of 0x1FFFF.
            Comms.Done(d => CommsManager.ReadRegister(System5Address.ResponseT, d));
            Assert.Equal(0x1FFFF, CommsManager.GetValueOf(System5Address.ResponseT));
            // Writes 0 so ResponseT is left cleared.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.ResponseT, 0, d));
        }

        [Fact]
        public void PriorityWriteRunsBeforeTheQueuedCommands()
        {
            Comms.Connect();
            var order = new List<string>();
            var gate = new ManualResetEventSlim();
            var blocked = new ManualResetEventSlim();
            // Holds the comms thread inside a callback while the others are queued.
            CommsManager.ReadRegistersBGEvent(1, 1, () => { blocked.Set(); gate.Wait(); });
            // Waits until the comms thread is inside the callback, so the next three calls queue
            // up behind it instead of running at once.
            Assert.True(blocked.Wait(5000));
            CommsManager.ReadRegisters(1, 1, () => order.Add("A"));
            CommsManager.ReadRegisters(2, 1, () => order.Add("B"));
            // P is queued last but goes to the priority queue, so it must run first once the gate
            // opens.
            CommsManager.WriteRegistersPriority(60, 1, new short[] { 7 }, () => order.Add("P"));
            gate.Set();
            // This final read is queued after A and B, so once its callback runs both earlier
            // reads have called back too.
            Comms.Done(d => CommsManager.ReadRegisters(3, 1, d));
            Assert.Equal(new[] { "P", "A", "B" }, order);
        }
    
        [Fact]
        public void BitsSetClearAndCheckByHandleAndByName()
        {
            Comms.Connect();
            // Starting from 8, setting AteForceRead and JPEGRequest gives 14 (8 + 4 + 2), so they
            // are bits 2 and 1 of register 22. Clearing AteForceRead gives 10, and clearing
            // JPEGRequest gives 8.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.Requests, 8, d));
            Comms.Done(d => CommsManager.SetBit(System5BitAddresses.AteForceRead, d));
            // Bit names are matched ignoring case, like register names.
            Comms.Done(d => CommsManager.SetBit("jpegrequest", d));
            Assert.Equal(14, Comms.Registers(22, 1)[0]);
            Assert.True(CommsManager.CheckBit(System5BitAddresses.AteForceRead));
            Comms.Done(d => CommsManager.ClearBit(System5BitAddresses.AteForceRead, d));
            Assert.Equal(10, Comms.Registers(22, 1)[0]);
            Assert.False(CommsManager.CheckBit("AteForceRead"));
            Assert.True(CommsManager.CheckBit("JPEGRequest"));
            Comms.Done(d => CommsManager.ClearBit("JPEGRequest", d));
            Assert.Equal(8, Comms.Registers(22, 1)[0]);
            // CheckBit on an unknown name returns true rather than false or throwing.
            Assert.True(CommsManager.CheckBit("NoSuchBit"));
        }

        [Fact]
        public void CheckSetRegisterWritesUntilTheValueIsThere()
        {
            Comms.Connect();
            // One more than the current value guarantees the first check finds a mismatch.
            int value = CommsManager.GetValueOf(System5Address.Det2Emiss) + 1;
            // A mismatch returns false and starts a write. Repeated calls return true once the
            // value has reached the register.
            Assert.False(CommsManager.CheckSetRegister(System5Address.Det2Emiss, value));
            Comms.Until(() => CommsManager.CheckSetRegister(System5Address.Det2Emiss, value));
            // Register 31 is Det2Emiss, so this confirms the value reached the instrument.
            Assert.Equal(value, Comms.Registers(31, 1)[0]);
        }

        [Fact]
        public void WriteLogHoldsEachWrittenAddressOnce()
        {
            Comms.Connect();
            CommsManager.LogWrites = true;
            CommsManager.ClearWriteLog();
            // Det1Emiss is register 30, and the raw two-register write covers 30 and 31 again, yet
            // each address appears only once in the list.
            CommsManager.WriteRegister(System5Address.Det1Emiss, 1);
            CommsManager.WriteRegisters(30, 2, new short[] { 2, 3 }, null);
            // Waiting on this last write's callback means the two writes queued before it have
            // been handled by the time the list is read.
            Comms.Done(d => CommsManager.WriteRegister(System5Address.Det2Emiss, 4, d));
            Assert.Equal(new[] { 30, 31 }, CommsManager.GetWrittenAddressList());
            CommsManager.ClearWriteLog();
            Assert.Empty(CommsManager.GetWrittenAddressList());
            // LogWrites is static, so it is switched off again for the other tests.
            CommsManager.LogWrites = false;
        }

        [Fact]
        public void ModbusMonitorShowsTheMirrorAndFollowsWrites()
        {
            Comms.Connect();
            Comms.Done(d => CommsManager.WriteRegister(System5Address.Det1Emiss, 950, d));
            ModbusViewWindow window = null;
            // The monitor is a form, so it gets its own STA thread with a message loop from
            // Application.Run.
            var thread = new Thread(() =>
            {
                CommsManager.ShowModbusMonitor();
                window = Application.OpenForms.OfType<ModbusViewWindow>().Single();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Controls must be read on the window's own thread, so Invoke reads the Det1Emiss row,
            // whose index is the handle's enum value. The row's name, register and current value
            // are joined with spaces.
            Func<string> row = () => (string)window.Invoke((Func<string>)(() =>
            {
                var item = ((ListView)window.Controls[0]).Items[(int)System5Address.Det1Emiss];
                return item.Text + " " + item.SubItems[1].Text + " " + item.SubItems[2].Text;
            }));
            // Polls until the form exists and has its handle, which Invoke needs, and shows
            // register 30 holding the 950 written above.
            Comms.Until(() => window != null && window.IsHandleCreated && row() == "Det1Emiss 30 950");
            Comms.Done(d => CommsManager.WriteRegister(System5Address.Det1Emiss, 900, d));
            // A later write must show up in the window that is already open.
            Comms.Until(() => row() == "Det1Emiss 30 900", 1);
            // Closing the form and exiting its loop on the form's own thread lets Join return.
            window.Invoke((Action)(() => { window.Close(); Application.ExitThread(); }));
            thread.Join();
        }

        [Fact]
        public void RawDataModeHidesTheTemperatureUnit()
        {
            Comms.Connect();
            CommsManager.RawDataMode = true;
            // Raw mode sets bit 0 of register 33 on the instrument and makes TemperatureUnit
            // empty.
            Comms.Until(() => CommsManager.TemperatureUnit == "" && (Comms.Registers(33, 1)[0] & 1) == 1);
            // Register 32 still holds 'C' in raw mode; only the unit CommsManager reports is
            // blanked.
            Comms.Until(() => Comms.Registers(32, 1)[0] == 'C');
            CommsManager.RawDataMode = false;
            // Leaving raw mode brings the 'C' unit back and clears bit 0 again.
            Comms.Until(() => CommsManager.TemperatureUnit == "C");
            Assert.False(CommsManager.RawDataMode);
            Assert.Equal(0, Comms.Registers(33, 1)[0] & 1);
        }

        [Fact]
        public void LosingTheInstrumentRaisesOnConnectionLost()
        {
            // A separate instrument process that can be killed, so the link drops for real.
            var local = Comms.StartInstrument();
            Comms.Connect(IPAddress.Loopback);
            var lost = new ManualResetEventSlim();
            Action raised = lost.Set;
            CommsManager.OnConnectionLost += raised;
            local.Kill();
            // WaitForExit makes sure the process is gone before the read is queued, so that read
            // fails.
            local.WaitForExit();
            CommsManager.ReadRegister(System5Address.Status);
            // Queued behind the failing read, so it waits in the priority queue.
            CommsManager.WriteRegistersPriority(60, 1, new short[] { 1 }, null);
            Assert.True(lost.Wait(20000));
            CommsManager.OnConnectionLost -= raised;
            // isConnected is polled rather than checked once after the event.
            Comms.Until(() => !CommsManager.isConnected);

            // It connects again once the instrument is back.
            local = Comms.StartInstrument();
            // The background manager keeps trying, so it reconnects to the new process without any
            // call from the test.
            Comms.Until(() => CommsManager.isConnected, 20);
            // Stopped before the process is killed, so no connection manager is left running into
            // the next test.
            CommsManager.StopBGConnectionManager();
            local.Kill();
        }

        [Fact]
        public void WaitForEmptyQueueCallsBackWithNoExitWaitAction()
        {
            Comms.Connect();
            // With no exit-wait action set, WaitForEmptyQueue must still call back once the
            // 100-register read has been handled.
            CommsManager.OnExitWaitAction = null;
            CommsManager.ReadRegisters(1, 100, null);
            Comms.Done(d => CommsManager.WaitForEmptyQueue(d));
            // A further read still completes, so the queue keeps working after the wait.
            Comms.Done(d => CommsManager.ReadRegister(System5Address.Status, d));
        }

        [Fact]
        public void LogTakesNewSamplesFromTheRing()
        {
            Comms.Connect();
            // A second, direct link lets the test write the instrument's registers without going
            // through CommsManager.
            using (var instrument = new ModbusInstrument())
            {
                instrument.Connect(Comms.Instrument);
                // Register 105 is set to 98 before logging starts; the sleep below lets the logger
                // see that position before any new samples appear.
                instrument.Write(105, 98);
                CommsManager.LogEnabled = true;
                Thread.Sleep(1000);
                // Ambient register 101 holds 215, which must read back as 21.5, one tenth of a
                // degree per count.
                instrument.Write(101, 215);
                foreach (int ring in new[] { 108, 208, 308 })
                {
                    // Each ring (Value at 108, D1 at 208, D2 at 308) gets samples at offsets 98
                    // and 99 and then 0. For Value that is 1108 and 1109 in registers 206 and 207,
                    // then 1110 in register 108.
                    instrument.Write((ushort)(ring + 98), 2, new short[] { (short)(ring + 1000), (short)(ring + 1001) });
                    instrument.Write((ushort)ring, (short)(ring + 1002));
                }
                // Moving the position from 98 to 1 wraps past the end, so exactly three new
                // samples are taken, in the order of offsets 98, 99 and 0.
                instrument.Write(105, 1);
                Comms.Until(() => CommsManager.LogLength == 3);
                var entries = Enumerable.Range(0, 3).Select(CommsManager.GetLogEntry).ToArray();
                // 1108, 1109 and 1110 tenths give 110.8, 110.9 and 111.0.
                Assert.Equal(new[] { 110.8f, 110.9f, 111.0f }, entries.Select(e => e.Value));
                Assert.Equal(new[] { 120.8f, 120.9f, 121.0f }, entries.Select(e => e.D1Value));
                Assert.Equal(new[] { 130.8f, 130.9f, 131.0f }, entries.Select(e => e.D2Value));
                Assert.All(entries, e => Assert.True(e.Connected && e.Ambient == 21.5f));
                CommsManager.LogEnabled = false;
            }
        }

        [Fact]
        public void LogMarksEntriesNotConnectedWithoutAnInstrument()
        {
            CommsManager.Init("");
            // No instrument process is started here, so every connection attempt fails.
            CommsManager.ipAddress = IPAddress.Loopback;
            CommsManager.StartBGConnectionManager();
            Thread.Sleep(500);
            CommsManager.LogEnabled = true;
            Comms.Until(() => CommsManager.LogLength > 2);
            // Entries still build up without a connection, each flagged Connected false.
            Assert.False(CommsManager.GetLogEntry(0).Connected);
            CommsManager.LogEnabled = false;
        }

        [Theory]
        [InlineData(512, 512, 0, 5)]
        [InlineData(768, 512, 2, 5)]
        [InlineData(0, 0, 5, 10)]
        public void RequestImageCallsBackWhenTheTransferEnds(int status, int then, int atLeast, int within)
        {
            Comms.Connect();
            using (var instrument = new ModbusInstrument())
            {
                instrument.Connect(Comms.Instrument);
                instrument.Write(1224, (short)status);
                var done = new ManualResetEventSlim();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                CommsManager.RequestImage(done.Set);
                Thread.Sleep(atLeast * 1000);
                Assert.False(done.IsSet);
                instrument.Write(1224, (short)then);
                Assert.True(done.Wait(within * 1000));
                // % 4 / 2 picks bit 1 of register 22, the JPEGRequest bit, so the request was set
                // on the instrument.
                Assert.True(Comms.Registers(22, 1)[0] % 4 / 2 == 1);
            }
        }
    }
}
