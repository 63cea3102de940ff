using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S5Updater.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App> { }

    /// <summary>
    /// Runs S5Updater.exe's own Main under Xvfb in an application domain of its own, so that the
    /// exe is the entry assembly, with a package beside it.
    /// </summary>
    public class App
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Package = Path.Combine(Dir, "update.s5pkg");
        public readonly FirmwarePackage Contents = new FirmwarePackage
        {
            MainFirmwareFile = Bytes(5000, 1),
            DisplayFirmwareCountryCodes = new[] { "UK", "DE" },
            DisplayFirmwareFile = new[] { Bytes(1000, 2), Bytes(601, 3) },
        };
        public readonly Driver Window;
        public readonly string PackageBoxAtStart = "";

        public App()
        {
            foreach (var old in Directory.GetFiles(Dir, "*.s5pkg"))
                File.Delete(old);
            Assert.True(Contents.SavePackage(Package));
            var domain = AppDomain.CreateDomain("S5Updater", null, new AppDomainSetup { ApplicationBase = Dir });
            var thread = new Thread(() =>
            {
                try { domain.ExecuteAssembly(Path.Combine(Dir, "S5Updater.exe")); }
                catch (Exception e) { Console.WriteLine("S5Updater ended: " + e); }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Window = (Driver)domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
            // Mono may run an Invoke before Form1_Load has ended, so the box gets some time.
            for (int i = 0; i < 50 && PackageBoxAtStart == ""; i++, Thread.Sleep(100))
                PackageBoxAtStart = Window.Text("textBoxPackageFile");
        }

        public static byte[] Bytes(int length, int seed)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }
    }

    /// <summary>
    /// Lives in the program's application domain and works its window on the window's thread.
    /// </summary>
    public class Driver : MarshalByRefObject
    {
        private Form1 form;

        public Driver()
        {
            // As under a debugger: a control touched off the window's thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            for (int i = 0; i < 300 && form == null; i++)
            {
                Thread.Sleep(100);
                if (Application.OpenForms.Count > 0)
                    form = (Form1)Application.OpenForms[0];
            }
        }

        public object Field(string name)
        {
            return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private T Run<T>(Func<T> f)
        {
            return (T)form.Invoke(f);
        }

        public string Text(string control)
        {
            return Run(() => ((Control)Field(control)).Text);
        }

        public bool Visible(string control)
        {
            return Run(() => ((Control)Field(control)).Visible);
        }

        public bool MatrixRunning()
        {
            return Run(() => ((System.Windows.Forms.Timer)Field("matrixTimer")).Enabled);
        }

        public void DoubleClickLogo()
        {
            Run(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Field("pictureBox2"), new object[] { EventArgs.Empty }));
        }

        public bool Close()
        {
            return Run(() =>
            {
                var e = new FormClosingEventArgs(CloseReason.UserClosing, false);
                typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
                return !e.Cancel;
            });
        }

        /// <summary>
        /// Presses GO and waits for the OK button. Returns each status shown, the last with its
        /// colour; closing is tried while the status panel shows.
        /// </summary>
        public List<string> Go(string package, string ip, out bool closable, out bool matrix)
        {
            var seen = new List<string>();
            Run(() =>
            {
                ((Control)Field("textBoxPackageFile")).Text = package;
                ((Control)Field("textBoxIP")).Text = ip;
                ((Button)Field("button2")).PerformClick();
                return 0;
            });
            closable = Close();
            matrix = MatrixRunning();
            var status = (Label)Field("labelStatus");
            for (int i = 0; i < 1800 && !Visible("buttonStatusOk"); i++)
            {
                string text = Run(() => status.Text);
                if (seen.Count == 0 || seen[seen.Count - 1] != text)
                    seen.Add(text);
                Thread.Sleep(50);
            }
            seen.Add(Run(() => status.Text + "|" + status.ForeColor.Name));
            Run(() => { ((Button)Field("buttonStatusOk")).PerformClick(); return 0; });
            return seen;
        }
    }
}
