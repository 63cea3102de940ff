using System;
using System.Collections.Generic;
using System.Threading;
using Sys5Comms;
using Xunit;

namespace S5Updater.Tests
{
    [Collection("app")]
    public class CommsManagerTests : IDisposable
    {
        public void Dispose()
        {
            CommsManager.StopBGConnectionManager();
        }

        [Fact]
        public void MapsGiveEachHandleItsAddressTypeAndBits()
        {
            CommsManager.Init("");
            foreach (System5Address handle in Enum.GetValues(typeof(System5Address)))
                Assert.InRange(CommsManager.GetAddressOf(handle), 1, CommsManager.MaxModbusAddress - 129);
            Assert.Equal(CommsManager.GetAddressOf(System5Address.CorF), CommsManager.GetAddressOf("corf"));
            Assert.Equal(-1, CommsManager.GetAddressOf("NoSuchHandle"));
            Assert.Equal(new[] { System5Address.MACAddress1, System5Address.MACAddress2 }, CommsManager.GetAddressOf(40));
            Assert.True(CommsManager.GetAddressParams(System5Address.MACAddress1).IsUpper);
            Assert.False(CommsManager.GetAddressParams(System5Address.MACAddress2).IsUpper);
            Assert.True(CommsManager.GetAddressParams(System5Address.ResponseT).IsInt);

            // A bit's address is a number or a register handle.
            var jpeg = CommsManager.GetBitParams(System5BitAddresses.JPEGRequest);
            Assert.Equal(CommsManager.GetAddressOf(System5Address.Requests), jpeg.Address);
            Assert.Equal(1, jpeg.BitNumber);
            Assert.Equal(33, CommsManager.GetBitParams(System5BitAddresses.RawMode).Address);
        }

        [Fact]
        public void ByteAndIntRegistersKeepTheirOtherHalves()
        {
            Comms.Connect();
            Comms.Done(d => CommsManager.WriteRegister(System5Address.MACAddress4, 0x41, d));
            Assert.Equal(0x5A41, Comms.Registers(41, 1)[0]);
            Assert.Equal(0x5A, CommsManager.GetValueOf(System5Address.MACAddress3));
            Assert.Equal(0x41, CommsManager.GetValueOf(System5Address.MACAddress4));
            Comms.Done(d => CommsManager.WriteRegister(System5Address.MACAddress4, 0x12, d));

            Comms.Done(d => CommsManager.WriteRegister(System5Address.ResponseT, 0x1FFFF, d));
            Assert.Equal(new short[] { -1, 1 }, Comms.Registers(34, 2));
            Comms.Done(d => CommsManager.ReadRegister(System5Address.ResponseT, d));
            Assert.Equal(0x1FFFF, CommsManager.GetValueOf(System5Address.ResponseT));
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
            Assert.True(blocked.Wait(5000));
            CommsManager.ReadRegisters(1, 1, () => order.Add("A"));
            CommsManager.ReadRegisters(2, 1, () => order.Add("B"));
            CommsManager.WriteRegistersPriority(60, 1, new short[] { 7 }, () => order.Add("P"));
            gate.Set();
            Comms.Done(d => CommsManager.ReadRegisters(3, 1, d));
            Assert.Equal(new[] { "P", "A", "B" }, order);
        }
    }
}
