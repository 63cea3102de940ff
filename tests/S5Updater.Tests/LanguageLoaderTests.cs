/*
 * Tests LanguageLoader, which finds display firmware files per language in a folder and writes
 * them to the instrument through CommsManager. It covers which file names count, how bytes are
 * packed into 129-register blocks, the load order across languages, and the firmware support
 * check. Each test gets its own temporary folder; Dispose deletes it and stops the background
 * connection manager.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sys5Cal;
using Sys5Comms;
using Xunit;

namespace S5Updater.Tests
{
    [Collection("app")]
    public class LanguageLoaderTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's folder apart from every other.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "langs" + Guid.NewGuid().ToString("N"));

        public LanguageLoaderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            CommsManager.StopBGConnectionManager();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void MatchesFilesBySpaceAndCodeLeavingOutIox()
        {
            // Only the UK and FR files count. The DE file contains IOX, and neither the .txt file
            // nor the name without a space after Disp is counted.
            foreach (var name in new[] { "Disp UK fw.4XE", "Disp DE IOX.4XE", "Disp FR fw.4XE", "Disp IT fw.txt", "DispES.4XE" })
                File.WriteAllBytes(Path.Combine(dir, name), new byte[1]);
            var loader = new LanguageLoader(dir);
            // Language numbers start at 1; here UK is 1 and FR is 4.
            Assert.Equal(new[] { true, false, false, true, false, false },
                Enumerable.Range(1, 6).Select(loader.LanguageExists));
            Assert.Equal(2, loader.CountLangToLoad());
            // A folder that does not exist gives zero, not an exception.
            Assert.Equal(0, new LanguageLoader(Path.Combine(dir, "none")).CountLangToLoad());
        }

        [Fact]
        public void PacksTwoBytesAWordAndPadsTheLastBlock()
        {
            // 257 bytes fill one 256-byte block and leave one byte for a second block.
            var bytes = App.Bytes(257, 9);
            string file = Path.Combine(dir, "Disp UK.4XE");
            File.WriteAllBytes(file, bytes);
            Comms.Connect();
            Comms.Done(d => new LanguageLoader(dir).LoadLanguage(file, d));

            int buffer = CommsManager.GetAddressOf(System5Address.DispFWBuff);
            // The last block is 129 registers from DispFWBuff: 128 data words and one final word.
            var block = Comms.Registers(buffer, 129);
            // The lone byte 256 goes in the low half with 0xFF in the high half, and the other 127
            // words are padded to 0xFFFF, which reads as -1.
            Assert.Equal(unchecked((short)(0xFF00 | bytes[256])), block[0]);
            Assert.All(block.Skip(1).Take(127), w => Assert.Equal(-1, w));
            Assert.Equal(0x0011, block[128]);
            // The first block went out before it, low byte first.
            var first = Comms.Log().Last(l => l.StartsWith("write " + buffer + " 110 ") && !l.EndsWith(" 65535 65535"));
            // The padded block also starts with a 110-register write ending in 65535 65535, so it
            // is skipped. Field 3 of the log line is the first value, bytes 0 and 1 with byte 0
            // low.
            Assert.Equal((bytes[0] | bytes[1] << 8).ToString(), first.Split(' ')[3]);
        }
    
        [Fact]
        public void LoadsAllLanguagesInOrderThenCallsBack()
        {
            // FR's 600 bytes need three 256-byte blocks, and UK's 300 need two.
            File.WriteAllBytes(Path.Combine(dir, "Disp FR.4XE"), App.Bytes(600, 10));
            File.WriteAllBytes(Path.Combine(dir, "Disp UK.4XE"), App.Bytes(300, 11));
            int from = Comms.Log().Length;
            Comms.Connect();
            var loader = new LanguageLoader(dir);
            // As left by an earlier load whose display reported a fault.
            typeof(LanguageLoader).GetField("_LoadFault", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(loader, true);
            // Loading still runs with the fault flag left set.
            Comms.Done(d => loader.LoadAllLanguages(d));
            // Keeps only the first three fields, so language selects and 110-register block starts
            // can be matched whatever values they carry.
            var writes = Comms.Log().Skip(from).Select(l => string.Join(" ", l.Split(' ').Take(3)))
                .Where(l => l.StartsWith("write 20 ") || l == "write 1000 110").ToArray();
            // UK (language 1) is selected and sent in two blocks, then FR in three, so files go in
            // language order.
            Assert.Equal(new[] { "write 20 1", "write 1000 110", "write 1000 110", "write 20 1" }.Concat(Enumerable.Repeat("write 1000 110", 3)), writes);
            Assert.Contains("write 20 1 4", Comms.Log().Skip(from));

            // The highest language with a file is written and read back.
            bool? supported = null;
            // FR is the highest language here, so register 20 ends at 4 and the callback gets
            // true.
            Comms.Done(d => loader.CheckFirmwareSupport(ok => { supported = ok; d(); }));
            Assert.True(supported);
            Assert.Equal(4, Comms.Registers(20, 1)[0]);
        }
    }
}
