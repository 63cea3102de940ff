/*
 * Drives the updater window end to end through the shared App fixture. It checks the startup
 * state, the logo double-click, and that a saved package opens back whole. It also runs a full
 * update and each error case. Go enters a package path and an instrument address and returns the
 * status lines the window showed, each as text and colour joined by |. It also reports whether the
 * window was closable and whether the matrix effect ran.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace S5Updater.Tests
{
    /// <summary>
    /// The updater window against the instrument stand-in at 10.99.0.2 (stubs/s5net.sh).
    /// </summary>
    [Collection("app")]
    public class UpdaterTests
    {
        private const string Instrument = "10.99.0.2";
        private readonly App app;

        /// <summary>
        /// xUnit passes in the collection's shared App, so every test drives the same window.
        /// </summary>
        public UpdaterTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void StartFillsThePackageBoxFromThePackageBesideTheExe()
        {
            Assert.Equal(app.Package, app.PackageBoxAtStart);
            Assert.True(app.Window.Visible("panelInput"));
            Assert.False(app.Window.Visible("panelStatus"));
            Assert.Equal("Firmware Update Utility", app.Window.Text("label1"));
        }

        [Fact]
        public void DoubleClickOnTheLogoTogglesTheMatrixEffect()
        {
            app.Window.DoubleClickLogo();
            Assert.True(app.Window.MatrixRunning());
            app.Window.DoubleClickLogo();
            Assert.False(app.Window.MatrixRunning());
        }

        [Fact]
        public void PackageSavedAsCreatePackageBuildsItOpensBackWhole()
        {
            var codes = new Sys5Cal.LanguageLoader(".").GetKnownLanguageCodes();
            // Country codes come from the loader's known list, where entries 0 and 2 are UK and
            // DE. An empty display file must survive the round trip.
            var pkg = new FirmwarePackage
            {
                MainFirmwareFile = App.Bytes(300, 4),
                DisplayFirmwareCountryCodes = new[] { codes[0], codes[2] },
                DisplayFirmwareFile = new[] { App.Bytes(10, 5), App.Bytes(0, 6) },
            };
            string file = Path.Combine(Path.GetTempPath(), "created.s5pkg");
            Assert.True(pkg.SavePackage(file));

            var back = FirmwarePackage.OpenPackageFile(file);
            Assert.Equal(pkg.MainFirmwareFile, back.MainFirmwareFile);
            Assert.Equal(new[] { "UK", "DE" }, back.DisplayFirmwareCountryCodes);
            Assert.Equal(pkg.DisplayFirmwareFile, back.DisplayFirmwareFile);

            // An unreadable or absent file gives null, and a save into a folder that does not
            // exist returns false, in both cases without throwing.
            File.WriteAllText(file, "not a package");
            Assert.Null(FirmwarePackage.OpenPackageFile(file));
            Assert.Null(FirmwarePackage.OpenPackageFile(file + ".missing"));
            Assert.False(pkg.SavePackage(Path.Combine(file + ".missing", "x.s5pkg")));
        }

        [Fact]
        public void GoUpdatesTheInstrument()
        {
            // Language and emissivity are read before the run so the end can check they were
            // written back.
            int from = Comms.Log().Length, language = Comms.Registers(20, 1)[0], emissivity = Comms.Registers(30, 1)[0];
            bool closable, matrix;
            var seen = app.Window.Go(app.Package, Instrument, out closable, out matrix);

            Assert.Equal("DONE|Green", seen.Last());
            Assert.False(closable);
            // The matrix effect ran during the update and has stopped by the end.
            Assert.True(matrix);
            Assert.False(app.Window.MatrixRunning());
            Assert.True(app.Window.Close());
            foreach (var step in new[] { "Connecting to instrument", "Waiting for reboot", "Loading language file 2" })
                Assert.Contains(seen, s => s.StartsWith(step));
            // The main firmware progress line puts its bar of # marks on the line after the text.
            Assert.Contains(seen, s => s.StartsWith("Programming main firmware\r\n[#"));

            Assert.Equal(app.Contents.MainFirmwareFile, File.ReadAllBytes(Environment.GetEnvironmentVariable("S5_FIRMWARE_OUT")));
            var writes = Comms.Log().Skip(from).Where(l => l.StartsWith("write ")).ToList();
            // Each language: its number, then one 129-register block (110 + 19) per 256 bytes.
            int uk = writes.IndexOf("write 20 1 1"), de = writes.IndexOf("write 20 1 3");
            Assert.True(0 <= uk && uk < de);
            Assert.Equal(4, writes.Skip(uk).Take(de - uk).Count(l => l.StartsWith("write 1000 110 ")));
            Assert.Equal(3, writes.Skip(de).Count(l => l.StartsWith("write 1000 110 ")));
            // Every 110-register block start is paired with a 19-register tail.
            Assert.Equal(writes.Count(l => l.StartsWith("write 1000 110 ")), writes.Count(l => l.StartsWith("write 1110 19 ")));
            // Emissivity and language restored, then the display reload request.
            Assert.Equal(new[] { "write 30 1 " + emissivity, "write 20 1 " + language, "write 22 1 8" }, writes.Skip(writes.Count - 3));
        }

        [Theory]
        [InlineData("nopackage", Instrument, "Update package error|Red")]
        [InlineData("", "10.99.0.x", "Invalid IP address|Red")]
        [InlineData("", "127.0.0.1", "Unable to connect|Red")]
        [InlineData("short", Instrument, "Firmware programming error:\r\nFile too short|Red")]
        public void GoShowsEachErrorInRed(string package, string ip, string error)
        {
            // Each case brings in one fault: an unreadable package, a malformed address, an
            // address with nothing listening, or a 99-byte main firmware.
            string file = app.Package;
            if (package == "nopackage")
                File.WriteAllText(file = Path.Combine(Path.GetTempPath(), "bad.s5pkg"), "not a package");
            if (package == "short")
                new FirmwarePackage { MainFirmwareFile = new byte[99], DisplayFirmwareCountryCodes = new string[0], DisplayFirmwareFile = new byte[0][] }
                    .SavePackage(file = Path.Combine(Path.GetTempPath(), "short.s5pkg"));
            bool closable, matrix;
            Assert.Equal(error, app.Window.Go(file, ip, out closable, out matrix).Last());
            // After any error the input panel is shown again.
            Assert.True(app.Window.Visible("panelInput"));
        }
    }
}
