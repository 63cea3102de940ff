/*
 * Tests the firmware flasher and its BOOTP and TFTP servers. Flash writes the firmware to a
 * temporary file and runs a Flasher. It waits up to 30 s for FlashComplete or FlashError and
 * returns the error text, or null on success. The flash tests check MAC parsing and that the image
 * arrives intact. The server tests play the device's side over UDP: a BOOTP request from port 68
 * and TFTP read and ACK packets to port 69.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrameVex;
using Xunit;

namespace S5Updater.Tests
{
    [Collection("app")]
    public class FlasherTests
    {
        /// <summary>
        /// Flashes a file and returns the error, or null once the flash completed.
        /// </summary>
        private static string Flash(string mac, byte[] firmware)
        {
            // GetTempFileName creates an empty file, which is then overwritten with the firmware.
            string file = Path.GetTempFileName(), error = null;
            File.WriteAllBytes(file, firmware);
            var flasher = new Flasher();
            var done = new ManualResetEventSlim();
            // Both events open the same gate; error stays null when only FlashComplete fires.
            flasher.FlashError += m => { error = m; done.Set(); };
            flasher.FlashComplete += done.Set;
            flasher.FlashFirmware(mac, file);
            Assert.True(done.Wait(30000));
            return error;
        }

        [Fact]
        public void FlashesTheInstrumentWithThatMac()
        {
            var firmware = App.Bytes(1024, 7);
            // Colons, hyphens and spaces are all accepted as separators within the MAC.
            Assert.Null(Flash("00:0b:5a-12 34 56", firmware));
            // S5_FIRMWARE_OUT names the file the flashed image ends up in, so its bytes must match
            // exactly.
            Assert.Equal(firmware, File.ReadAllBytes(Environment.GetEnvironmentVariable("S5_FIRMWARE_OUT")));
        }

        [Theory]
        [InlineData("000B5A12345", "Invalid MAC address")]
        [InlineData("000B5A12345G", "Invalid MAC address")]
        [InlineData("02:00:00:00:00:01", "Unable to locate device with MAC address 02:00:00:00:00:01")]
        public void ReportsMacErrors(string mac, string error)
        {
            Assert.Equal(error, Flash(mac, new byte[100]));
        }

        [Fact]
        public void BootpAnswersOnlyItsMacWithServerAndFile()
        {
            IPAddress local = null, client = null;
            var server = new bootpserver();
            server.AddressAllocated += (l, c) => { local = l; client = c; };
            var mac = new byte[] { 2, 0, 0, 0, 0, 2 };
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Any, 68)))
            {
                // The server is given the MAC to answer as twelve hex digits without separators.
                server.BroadcastBootMessage("020000000002");
                var request = new byte[300];
                // Op 1 marks a BOOTP request. The 300 bytes hold the fixed header, with the
                // hardware address at offset 28.
                request[0] = 1;
                device.Client.ReceiveTimeout = 3000;
                var pc = new IPEndPoint(IPAddress.Parse("10.99.0.1"), 67);

                // The first request carries another hardware address and must get no reply;
                // otherwise the Receive below would pick up that reply first.
                request[28] = 9;
                device.Send(request, 300, pc);
                mac.CopyTo(request, 28);
                device.Send(request, 300, pc);
                var from = new IPEndPoint(IPAddress.Any, 0);
                var reply = device.Receive(ref from);

                // Op 2 is a BOOTP reply. Offsets 16 and 20 hold the client and server addresses,
                // and 108 holds the null-terminated boot file name.
                Assert.Equal(2, reply[0]);
                Assert.Equal(mac, reply.Skip(28).Take(6));
                Assert.Equal(new byte[] { 10, 99, 0, 211 }, reply.Skip(16).Take(4));
                Assert.Equal(new byte[] { 10, 99, 0, 1 }, reply.Skip(20).Take(4));
                Assert.Equal("firmware.bin\0", System.Text.Encoding.ASCII.GetString(reply, 108, 13));
                // AddressAllocated must report the same server and client addresses as the reply.
                Assert.Equal(IPAddress.Parse("10.99.0.1"), local);
                Assert.Equal(IPAddress.Parse("10.99.0.211"), client);
            }
            server.Stop();
        }

        [Theory]
        [InlineData(1030, 3)]
        [InlineData(1024, 3)]
        public void TftpSendsBlocksToTheEnd(int length, int blocks)
        {
            var file = App.Bytes(length, 8);
            var loopback = IPAddress.Loopback;
            var server = new tftpserver(loopback, file);
            var complete = new ManualResetEventSlim();
            server.TransferComplete += complete.Set;
            using (var device = new UdpClient(new IPEndPoint(loopback, 0)))
            {
                device.Client.ReceiveTimeout = 3000;
                // A TFTP read request: opcode 1, then the file name and octet mode, each ending in
                // a null byte.
                var read = System.Text.Encoding.ASCII.GetBytes("\0\u0001firmware.bin\0octet\0");
                device.Send(read, read.Length, new IPEndPoint(loopback, 69));
                var received = new System.Collections.Generic.List<byte>();
                for (int block = 1; block <= blocks; block++)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var data = device.Receive(ref from);
                    // DATA is opcode 3 followed by the block number; with fewer than 256 blocks
                    // the high byte stays 0.
                    Assert.Equal(new byte[] { 0, 3, 0, (byte)block }, data.Take(4));
                    // Full blocks are 4 + 512 = 516 bytes. The last is 4 + length % 512, which is
                    // 10 for 1030 bytes and 4 for 1024.
                    Assert.Equal(block < blocks ? 516 : 4 + length % 512, data.Length);
                    received.AddRange(data.Skip(4));
                    Assert.False(complete.IsSet);
                    if (block == 2)
                        Assert.Equal(200 / (length / 512 + 1), server.GetTransferPercent());
                    // ACK is opcode 4 with the same block number, sent to the endpoint the data
                    // came from.
                    device.Send(new byte[] { 0, 4, 0, (byte)block }, 4, from);
                }
                Assert.True(complete.Wait(3000));
                Assert.Equal(file, received);
            }
        }
    }
}
