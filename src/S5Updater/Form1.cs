/*
 * Runs a network firmware update of an instrument from a WinForms window, and draws a decorative
 * stream of binary digits seen through the shape of the logo. Load sizes the window, builds the
 * drawing surfaces and the logo mask, and prefills the first package file found beside the
 * executable. Pressing GO swaps the input panel for the status panel and runs UpdateSequence one
 * step at a time on a pool thread. Each step marshals its status text to the UI through Invoke,
 * and later steps read fields that earlier steps set, so the steps must run in order. Six
 * right-clicks on the logo build a new package instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sys5Comms;

namespace S5Updater
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Milliseconds that step 4 waits for the register read callback before it gives up.
        /// </summary>
        private const int ConnectTimeout = 7000;

        /// <summary>
        /// Canvas 1.5 times the width and twice the height of pictureBox2, holding rows of random
        /// digits. Each tick draws it shifted and rotated, so the text scrolls without being
        /// redrawn every frame.
        /// </summary>
        private Bitmap bmp;
        /// <summary>
        /// Frame shown in pictureBox2. It is the same size as mask, so one LockBits rectangle
        /// covers both.
        /// </summary>
        private Bitmap bmp1;
        /// <summary>
        /// Copy of the logo in which only the alpha bytes matter. They are copied into bmp1 on
        /// every tick.
        /// </summary>
        private Bitmap mask;
        private Bitmap maski;
        private Graphics gfx;
        private Graphics gfx1;
        /// <summary>
        /// Row step and horizontal wrap length for the digit canvas, measured once in Form1_Load.
        /// </summary>
        private int fntHeight;
        private int fntWidth;
        private Random r;

        /// <summary>
        /// Set by step 0 and unpacked to disk by step 2.
        /// </summary>
        private FirmwarePackage updatePackage;
        private CommsManager s5comms;
        /// <summary>
        /// Parsed in step 1 and handed to CommsManager by ConnectWait.
        /// </summary>
        private IPAddress s5ipa;
        /// <summary>
        /// Twelve hex digits built in step 5 and passed to the flasher in step 7.
        /// </summary>
        private string s5mac;
        private string s5fwFile;
        /// <summary>
        /// Temporary folder filled in step 2. Step 11 points the language loader at it.
        /// </summary>
        private string updPath;
        /// <summary>
        /// Language register value read in step 5 and written back in step 13.
        /// </summary>
        private int s5SelectedLang;
        private BrameVex.Flasher flasher;
        private Sys5Cal.LanguageLoader s5langloader;
        /// <summary>
        /// Scratch result shared by the connect and wait steps.
        /// </summary>
        private bool result;

        /// <summary>
        /// Runs on the UI thread every 30 ms while the animation is on. StartUpdate and a
        /// double-click on the logo start it.
        /// </summary>
        private System.Windows.Forms.Timer matrixTimer = new System.Windows.Forms.Timer();
        private int redrawThreshold = 7;
        /// <summary>
        /// Starts above redrawThreshold (8 &gt; 7), so the first tick fills bmp with digits before
        /// they are shown.
        /// </summary>
        private int redrawCounter = 8;
        /// <summary>
        /// Scroll offsets that drift more negative on each tick. They are pulled back by whole row
        /// or column lengths when the digits are regenerated.
        /// </summary>
        private float xoff = 0f;
        private float yoff = 0f;
        private double ang = 0d;
        /// <summary>
        /// Counts right-clicks on the logo. Left clicks do not reset it, so the six clicks need not
        /// be consecutive.
        /// </summary>
        private int _clickCount = 0;
        private bool stepDone = false;
        /// <summary>
        /// Set from the flasher event handlers and polled by step 8. fwFlashError is written before
        /// fwFlashDone, so the poll sees the error.
        /// </summary>
        private bool fwFlashDone = false;
        private bool fwFlashError = false;
        /// <summary>
        /// Well emissivity read in step 11 and written back in step 13.
        /// </summary>
        private int semiss = 0;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Form1 Load
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Set form size
            this.Width = 414;
            // The height is smaller than the designer's ClientSize, which cuts off the status
            // panel's designed place. The status panel is therefore moved onto the input panel's
            // spot below, and only one of the two is visible at a time.
            this.Height = 276;
            // Centres the input panel: (client width - panel width) / 2.
            panelInput.Left = (this.ClientSize.Width - panelInput.Width) / 2;
            panelStatus.Visible = false;
            panelStatus.Location = new Point(panelInput.Location.X, panelInput.Location.Y);

            // Alpha 128 makes both panels half-transparent grey over the background image.
            panelInput.BackColor = Color.FromArgb(128, 128, 128,128);
            panelStatus.BackColor = Color.FromArgb(128, 128, 128, 128);

            // labelMatrix is never shown. It only supplies the font used to measure and draw the
            // digits.
            labelMatrix.Visible = false;

            // Initialise comms manager
            CommsManager.Init();
            // Actions run directly for now. ConnectWait later re-initialises CommsManager and
            // routes actions through Invoke onto the UI thread.
            CommsManager.OnInvokeAction = (a) => { a(); };

            // Create graphics for background
            bmp1 = new Bitmap(pictureBox2.Width, pictureBox2.Height, PixelFormat.Format32bppArgb);
            mask = new Bitmap(pictureBox2.Width, pictureBox2.Height, PixelFormat.Format32bppArgb);
            // With the designer's 100x64 picture box this is 150x128, leaving room for the drift
            // and the -10 degree rotation.
            bmp = new Bitmap((int) (pictureBox2.Width*1.5), pictureBox2.Height * 2, PixelFormat.Format32bppArgb);
            gfx = Graphics.FromImage(bmp);
            gfx1 = Graphics.FromImage(bmp1);
            gfx.SmoothingMode = SmoothingMode.None;
            // One-bit text with no antialiasing, so the digits have hard edges.
            gfx.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;

            gfx1.SmoothingMode = SmoothingMode.None;
            gfx1.CompositingQuality = CompositingQuality.GammaCorrected;


            matrixTimer.Tick += MatrixTimer_Tick;
            matrixTimer.Interval = 30;
            // Height of one line less 3 pixels, so the rows of digits pack slightly tighter than
            // normal line spacing.
            fntHeight = (int)gfx.MeasureString("01", labelMatrix.Font).Height - 3;
            // Width of seven digits. The horizontal offset wraps by this length.
            fntWidth = (int)gfx.MeasureString("0011100", labelMatrix.Font).Width;
            r = new Random((int)DateTime.Now.Ticks);


            // create the mask
            GenerateMask();


            // Local IPv4 addresses come from a DNS lookup of this machine's own host name.
            List<UdpClient> cList = new List<UdpClient>();

            string strHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostEntry(strHostName);
            // One try covers the whole loop, so the first SocketException stops binding on any
            // remaining addresses.
            try
            {
                for (int i = 0; i < ipEntry.AddressList.Length; i++)
                {
                    if (ipEntry.AddressList[i].AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                        continue;

                    // Each IPv4 address is bound on ports 67 and 69 and then closed straight away.
                    // A port already taken ends the binding; what was bound is still closed below.
                    UdpClient cl = new UdpClient(new IPEndPoint(ipEntry.AddressList[i], 67));
                    cList.Add(cl);
                    UdpClient cl2 = new UdpClient(new IPEndPoint(ipEntry.AddressList[i], 69));
                    cl.EnableBroadcast = true;

                    cList.Add(cl2);
                    Console.WriteLine("BootP: Opened listener on interface " + ipEntry.AddressList[i].ToString());
                }
            }
            catch (SocketException)
            {
            }

            // Every client that was opened is closed here, whether or not the loop above stopped
            // early.
            for (int i = 0; i < cList.Count; i++)
            {
                cList[i].Close();
            }
            cList.Clear();





            // Searches the folder holding the executable, not the working directory.
            string startupPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            startupPath = Path.GetDirectoryName(startupPath);

            try
            {
                // The first match in enumeration order is prefilled. If no file is found or the
                // search throws, the text box keeps its current text.
                string[] allfiles = Directory.EnumerateFiles(startupPath, "*.s5pkg").ToArray();
                if (allfiles.Length > 0)
                    textBoxPackageFile.Text = allfiles[0];
            }
            catch
            { 
                // ignore
            }


        }


        /// <summary>
        /// Create the pixel mask
        /// </summary>
        private void GenerateMask()
        {
            // A local Graphics, separate from the field of the same name, clears the mask to
            // transparent and is disposed straight away.
            Graphics gfx = Graphics.FromImage(mask);


            gfx.Clear(Color.Transparent);
            gfx.Dispose();

            Bitmap mk = Properties.Resources.SYSTEM5logoconcept;

            // Scale factors for nearest-neighbour sampling. If the logo were 200 wide and the mask
            // 100, xrat = 2, and mask x = 10 reads logo x = (int)(0.5 + 20) = 20.
            float xrat = (float)mk.Width / (float)this.mask.Width;
            float yrat = (float)mk.Height / (float)this.mask.Height;

            int w = this.mask.Width;
            int h = this.mask.Height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int xx = (int) ( 0.5 + (xrat * x) );
                    int yy = (int) ( 0.5 + (yrat * y) );
                    // Only near-opaque logo pixels (alpha above 252) become opaque black. All
                    // other pixels stay transparent, so the logo's outline decides where digits
                    // show.
                    if (mk.GetPixel(xx, yy).A > 252)
                        this.mask.SetPixel(x, y, Color.Black);
                }
            }


        }


        /// <summary>
        /// Timer draws the text
        /// </summary>
        private void MatrixTimer_Tick(object sender, EventArgs e)
        {

            redrawCounter++;

            // clear us
            gfx1.Clear(Color.Black);

            // The transforms apply to the next draw: rotate -10 degrees, then shift by the current
            // offsets, with an extra -8 on x.
            gfx1.RotateTransform(-10);
            gfx1.TranslateTransform(xoff-8, yoff);

            
            // At a 30 ms interval this drifts about 7 px/s left and 18 px/s up.
            xoff -= 0.22f;
            yoff -= 0.55f;

            // Advances by pi/60 each tick and wraps back below 2*pi.
            ang += 3.14159 / 60;
            if (ang > 3.14159 * 2)
                ang -= 3.14159 * 2;

            gfx1.DrawImageUnscaled(bmp,0,0);

            // Reset so the rotation and translation do not build up across ticks.
            gfx1.ResetTransform();

            
            
            // apply the mask
            var rect = new Rectangle(0, 0, this.bmp1.Width,this.bmp1.Height);
            // Format32bppArgb stores each pixel as bytes B, G, R, A, so starting 3 bytes in and
            // stepping by 4 touches only the alpha byte.
            var data = this.bmp1.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var dataMask = this.mask.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            for (int y = 0; y < this.bmp1.Height; y++)
            {
                unsafe
                {
                    var pxl = ((byte*)dataMask.Scan0 + y * dataMask.Stride);
                    var pxl2 = ((byte*)data.Scan0 + y * data.Stride);
                    
                    pxl += 3;
                    pxl2 += 3;

                    // Copies each mask alpha into the frame. Digits stay visible where the logo
                    // was opaque and become transparent elsewhere.
                    for (int x = 0; x < this.bmp1.Width; x++)
                    {
                        *pxl2 = *pxl;
                        pxl += 4;
                        pxl2 += 4;
                    }

                }
            }
            mask.UnlockBits(dataMask);
            bmp1.UnlockBits(data);


            // The same bmp1 object is assigned on every tick.
            pictureBox2.Image = bmp1;

            // Digits are regenerated only every few ticks. In between, the existing text just
            // scrolls.
            if (redrawCounter > redrawThreshold)
            {
                gfx.Clear(Color.Transparent);
                // Rows start 10 pixels above the canvas and run to 10 pixels below it, one
                // fntHeight apart.
                for (int y = -10; y < bmp.Height+10; y+= fntHeight)
                {
                    string txt = "";

                    // Each row has 26 digits. A random byte above 128 gives "1" (127 of 256
                    // values), so ones and zeros are close to even.
                    var tmp = new byte[26];
                    r.NextBytes(tmp);
                    for (int i = 0; i < 26; i++)
                    {
                        if (tmp[i] > 128)
                            txt += "1";
                        else
                            txt += "0";
                    }
                    gfx.DrawString(txt, labelMatrix.Font, Brushes.LightGreen, -10, y);

                }
                redrawCounter = 0;
                // The new threshold is 2 to 6, so the next redraw comes after 3 to 7 ticks,
                // because the counter must exceed it.
                redrawThreshold = r.Next(5)+2;

                // Wrapping by whole row heights and widths keeps the offsets bounded. The wrap
                // happens on the same tick that all digits are redrawn.
                while (yoff < -fntHeight)
                    yoff += fntHeight;

                while (xoff < -fntWidth)
                    xoff += fntWidth;
            }

        }




        private void pictureBox2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// PictureBox 2 Mouse down
        /// </summary>
        private void pictureBox2_MouseDown(object sender, MouseEventArgs e)
        {
            // if right mouse button
            if (e.Button == MouseButtons.Right )
            {
                _clickCount++;
                // On the sixth counted right-click the package builder opens. The count resets
                // after CreatePackage returns, even if the user cancelled.
                if (_clickCount == 6)
                {
                    MessageBox.Show("Create new Update Package\rPress OK to continue");
                    CreatePackage();
                    _clickCount = 0;
                }
            }
        }

        /// <summary>
        /// Create update package
        /// </summary>
        private void CreatePackage()
        {
            // first file is main firmware
            OpenFileDialog fd = new OpenFileDialog();
            // Step 1 of building a package: a single main firmware .bin. Cancelling or a read
            // error returns without saving anything.
            fd.Filter = "Firmware file (*.bin)|*.bin";
            MessageBox.Show("Select the main processor firmware file");
            if (fd.ShowDialog() != DialogResult.OK)
                return;


            FirmwarePackage pkg = new FirmwarePackage();
            try
            {
                pkg.MainFirmwareFile = File.ReadAllBytes(fd.FileName);
            }
            catch
            {
                MessageBox.Show("Unable to load file");
                return;
            }


            // secondly display firmware
            fd.Multiselect = true;
            fd.Filter = "Display firmware file (*.4xe)|*.4xe";
            MessageBox.Show("Select the display firmware files");
            if (fd.ShowDialog() != DialogResult.OK)
                return;

            // The loader is created on the working directory only to get the list of known
            // language codes.
            Sys5Cal.LanguageLoader langloader = new Sys5Cal.LanguageLoader(".");
            var langs = langloader.GetKnownLanguageCodes();
            var fwImageList = new List<byte[]>();
            var fwImageCodeList = new List<string>();


            try
            {
                foreach (var f in fd.FileNames)
                {
                    string fn = Path.GetFileName(f);
                    for (int i = 0; i < langs.Length; i++)
                    {
                        // A file is taken when its name contains a space followed by a code. A
                        // file that matches several codes is added once per match, and one
                        // matching none is skipped. Both lists grow together, so code i always
                        // pairs with image i.
                        if (fn.Contains(" " + langs[i]))
                        {
                            fwImageCodeList.Add(langs[i]);
                            fwImageList.Add(File.ReadAllBytes(f));
                        }
                    }
                }
            }
            catch
            {
                MessageBox.Show("Unable to load file");
                return;
            }


            // Step 2 of the update relies on these two arrays having matching order and length.
            pkg.DisplayFirmwareCountryCodes = fwImageCodeList.ToArray();
            pkg.DisplayFirmwareFile = fwImageList.ToArray();


            // Save package

            SaveFileDialog savefd = new SaveFileDialog();
            savefd.Filter = "S5Update package (*.s5pkg)|*.s5pkg";

            if (savefd.ShowDialog() == DialogResult.OK)
            {
                // SavePackage reports success as a bool. No exception handling surrounds it here.
                if (pkg.SavePackage(savefd.FileName))
                    MessageBox.Show("OK");
                else
                    MessageBox.Show("Failed to save package");
            }
        }


        /// <summary>
        /// Browse for update package file
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "S5Update package (*.s5pkg)|*.s5pkg";
            if (fd.ShowDialog() == DialogResult.OK)
            {
                textBoxPackageFile.Text = fd.FileName;
            }
        }

        /// <summary>
        /// Start
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            StartUpdate();
        }

        /// <summary>
        /// Start update
        /// </summary>
        private void StartUpdate()
        {
            // The status panel also blocks closing the form, through Form1_FormClosing, until OK
            // is pressed. OK stays hidden until EndUpdate shows it.
            panelStatus.Visible = true;
            panelInput.Visible = false;
            buttonStatusOk.Visible = false;

            matrixTimer.Start();
            


            // The steps run in order on a pool thread. A step returns true to advance and false to
            // stop; one that throws shows its error in red and stops. EndUpdate runs on both
            // success and failure.
            Task.Factory.StartNew(() =>
            {
                // The step counter is local to this loop. UpdateSequence returns false after the
                // final step as well as on failure.
                int step = 0;

                while (true)
                {
                    bool b;
                    try
                    {
                        b = UpdateSequence(step);
                    }
                    catch (Exception ex)
                    {
                        SetStatusText("Update error:\r\n" + ex.Message, Color.Red);
                        b = false;
                    }
                    if (!b)
                    {
                        EndUpdate();
                        return;
                    }
                    step++;
                }
            });

        }

        /// <summary>
        /// End update and allow ok
        /// </summary>
        private void EndUpdate()
        {
            // EndUpdate runs on the pool thread, so UI changes go through Invoke. The comms
            // manager is stopped between the two calls.
            this.Invoke(new Action(() =>
            {
                matrixTimer.Stop();
                pictureBox2.Image = Properties.Resources.SYSTEM5logoconcept;
            }));
            CommsManager.StopBGConnectionManager();

            this.Invoke(new Action(() =>
            {
                this.buttonStatusOk.Visible = true;
            }));
        }

        /// <summary>
        /// Set status text
        /// </summary>
        private void SetStatusText(string text, Color col)
        {
            // Invoke waits until the UI thread has applied the text and colour.
            this.Invoke(new Action(() =>
            {
                labelStatus.Text = text;
                labelStatus.ForeColor = col;
                labelStatus.BackColor = Color.Transparent;

            }));
        }

        /// <summary>
        /// Status ok button
        /// </summary>
        private void buttonStatusOk_Click(object sender, EventArgs e)
        {
            // Hiding the status panel also lets the form close again.
            panelStatus.Visible = false;
            panelInput.Visible = true;
        }


        /// <summary>
        /// Update sequence
        /// Return false to end
        /// </summary>
        private bool UpdateSequence(int step)
        {
            // A fresh event for each step. Comms and loader callbacks Set it, and the step waits
            // on it.
            var are = new AutoResetEvent(false);

            switch (step)
            {
                case 0:
                    {
                        // Check the update package info
                        SetStatusText("Checking update package", Color.Black);

                        // The text box is read through Invoke because this runs on the pool
                        // thread. A null package ends the update.
                        var pkg = FirmwarePackage.OpenPackageFile((string)this.Invoke(new Func<string>(() => textBoxPackageFile.Text)));
                        if (pkg == null)
                        {
                            SetStatusText("Update package error", Color.Red);
                            return false;
                        }
                        this.updatePackage = pkg;

                        break;
                    }

                case 1:
                    {
                        // Check the IP address
                        SetStatusText("Checking IP address..", Color.Black);

                        string ipStr = (string)this.Invoke(new Func<string>(() => this.textBoxIP.Text));

                        // TryParse writes straight into the field that ConnectWait later uses.
                        if (!IPAddress.TryParse(ipStr, out this.s5ipa))
                        {
                            SetStatusText("Invalid IP address", Color.Red);
                            return false;
                        }

                        break;
                    }
                case 2:
                    {
                        // Unpack the update
                        SetStatusText("Unpacking update package", Color.Black);
                        try
                        {
                            string tempPath = Path.GetTempPath();
                            // A fixed subfolder of the temp path. Existing files in it are
                            // deleted, so only this package's files are present when step 11 loads
                            // languages from it.
                            tempPath = Path.Combine(tempPath, "s5update\\");
                            if (!Directory.Exists(tempPath))
                                Directory.CreateDirectory(tempPath);
                            else
                            {
                                // Delete all files
                                foreach (string f in Directory.EnumerateFiles(tempPath))
                                {
                                    File.Delete(f);
                                }

                            }

                            this.updPath = tempPath;

                            // save main fw
                            string mainFilePath = Path.Combine(this.updPath, "s5mainfw.bin");
                            File.WriteAllBytes(mainFilePath, this.updatePackage.MainFirmwareFile);
                            this.s5fwFile = mainFilePath;
                            

                            // save display firmware files
                            for (int i = 0; i < this.updatePackage.DisplayFirmwareCountryCodes.Length; i++)
                            {
                                // Each display image is written as "Disp <code> fw.4XE", using
                                // code i with image i.
                                string df = "Disp " + this.updatePackage.DisplayFirmwareCountryCodes[i] + " fw.4XE";
                                df = Path.Combine(this.updPath, df);
                                File.WriteAllBytes(df, this.updatePackage.DisplayFirmwareFile[i]);

                            }

                        }
                        catch
                        {
                            SetStatusText("Error unpacking update", Color.Red);
                            return false;
                        }


                        break;
                    }
                case 3:
                    {
                        // Connect
                        SetStatusText("Connecting to instrument", Color.Black);
                        // ConnectWait re-initialises CommsManager and polls for up to 7 s.
                        result = ConnectWait();
                        if (!result)
                        {
                            SetStatusText("Unable to connect", Color.Red);
                            return false;
                        }
                        break;
                    }
                case 4:
                    {
                        // Get the MAC
                        SetStatusText("Reading instrument MAC", Color.Black);
                        // Two requests are queued. Only the second one's callback is awaited, up
                        // to ConnectTimeout, and step 5 then reads the cached values of both.
                        CommsManager.ReadRegister(System5Address.Language);
                        CommsManager.ReadRegisters(40, 5, () =>
                        {
                            are.Set();
                        });
                        var ok = are.WaitOne(ConnectTimeout);
                        if (!ok)
                        {
                            SetStatusText("Error reading from instrument", Color.Red);
                            return false;
                        }

                        break;
                    }
                case 5:
                    {
                        // translate the MAC
                        string a = CommsManager.GetValueOf(System5Address.MACAddress1).ToString("X2");
                        string b = CommsManager.GetValueOf(System5Address.MACAddress2).ToString("X2");
                        string c = CommsManager.GetValueOf(System5Address.MACAddress3).ToString("X2");
                        string d = CommsManager.GetValueOf(System5Address.MACAddress4).ToString("X2");
                        string ee = CommsManager.GetValueOf(System5Address.MACAddress5).ToString("X2");
                        string ff = CommsManager.GetValueOf(System5Address.MACAddress6).ToString("X2");
                        string macAddr = a + b + c + d + ee + ff;
                        this.s5mac = macAddr;

                        this.s5SelectedLang = CommsManager.GetValueOf(System5Address.Language);

                        break;
                    }
                case 6:
                    {
                        // Disconnect
                        SetStatusText("Disconnecting", Color.Black);
                        // Closes the link and pauses 3 s before the flasher takes over.
                        CommsManager.StopBGConnectionManager();
                        Thread.Sleep(3000);

                        break;
                    }
                case 7:
                    {
                        // Flash the main processor firmware
                        SetStatusText("Programming main firmware", Color.Blue);
                        // A new flasher is created on each run. Its flags are cleared before
                        // FlashFirmware, so step 8 cannot see a previous run's result.
                        flasher = new BrameVex.Flasher();
                        flasher.StatusUpdated += Flasher_StatusUpdated;
                        flasher.FlashError += Flasher_FlashError;
                        flasher.FlashComplete += Flasher_FlashComplete;
                        fwFlashDone = false;
                        fwFlashError = false;
                        flasher.FlashFirmware(this.s5mac, s5fwFile);
                        break;

                    }
                case 8:
                    {
                        // Wait for flash to complete
                        while (!fwFlashDone)
                            Thread.Sleep(100);

                        // check if there was an error
                        if (fwFlashError)
                            return false;

                        break;
                    }
                case 9:
                    {
                        // Wait for reboot
                        SetStatusText("Waiting for reboot", Color.Black);
                        // A fixed 8 s pause before reconnecting.
                        Thread.Sleep(8000);

                        break;
                    }
                case 10:
                    {
                        // Connect
                        SetStatusText("Connecting to instrument", Color.Black);
                        result = ConnectWait();
                        if (!result)
                        {
                            SetStatusText("Unable to connect", Color.Red);
                            return false;
                        }

                        break;
                    }
                case 11:
                    {
                        // Load any language files
                        s5langloader = new Sys5Cal.LanguageLoader(this.updPath);
                        SetStatusText("Begin load language files..\r\n" + s5langloader.CountLangToLoad().ToString() + " found", Color.Black);

                        // Read the calibration information
                        CommsManager.ReadRegisters(CommsManager.GetAddressOf(System5Address.CalPwdStart), 5, () => 
                        {
                        });
                        


                        // Well emiss. Request a new temp reading when done because we can get a read-only violation if try immediately
                        // (or its just hoping the emiss value is read back by that time)
                        CommsManager.ReadRegister(System5Address.Det1Emiss, () =>
                        {
                            this.semiss = CommsManager.GetValueOf(System5Address.Det1Emiss);
                            CommsManager.SetBit(System5BitAddresses.AteForceRead);
                        });

                        // request some temps a few times to bring the errors count down quickly
                        for (int i = 0; i < 20; i++)
                        {
                            // Twenty reads 100 ms apart take about 2 s before the final read is
                            // awaited.
                            CommsManager.ReadRegister(System5Address.TReading);
                            Thread.Sleep(100);
                        }
                        // Get the last temp for errorcode validity
                        CommsManager.ReadRegister(System5Address.TReading, () => { are.Set(); });

                        // Only the last temperature read's callback releases the wait, up to 4 s.
                        result = are.WaitOne(4000);
                        if (!result)
                        {
                            SetStatusText("Error waiting for instrument", Color.Red);
                            return false;
                        }
                        break;
                    }
                case 12:
                    {
                        // Load each language
                        var langs = s5langloader.GetKnownLanguageCodes();
                        int blocks = 0;
                        int counter = 0;

                        // Indices are checked one by one. LanguageExists decides which ones are
                        // loaded.
                        for (int i = 0; i <= langs.Length; i++)
                        {
                            if (s5langloader.LanguageExists(i))
                            {
                                counter++;
                                string str = "Loading language file " + counter.ToString();
                                // blocks is reset for each language because the progress callback
                                // closes over this one variable.
                                blocks = 0;

                                s5langloader.StatusUpdateCallback = () =>
                                {
                                    string tmp = "[";
                                    blocks++;
                                    // A 20-slot bar. After 5 callbacks it reads
                                    // "[#####...............]". Past 20, no dots are added and the
                                    // hashes keep growing.
                                    for (int j = 0; j < blocks; j++)
                                    {
                                        tmp += "#";
                                    }
                                    for (int j = 20 - blocks; j > 0; j--)
                                    {
                                        tmp += ".";
                                    }
                                    tmp += "]";

                                    SetStatusText(str + "\r\n" + tmp, Color.Blue);
                                };


                                SetStatusText(str, Color.Blue);
                                // Up to 120 s per language. The AutoResetEvent clears itself after
                                // each wait, so the next language waits afresh.
                                s5langloader.LoadLanguage(i, () => { are.Set(); });
                                result = are.WaitOne(120000);
                                if (!result)
                                {
                                    SetStatusText("Timeout loading language file", Color.Red);
                                    return false;
                                }
                            }
                        }

                        break;
                    }
                case 13:
                    {
                        // Push main fw to display and reload
                        SetStatusText("Pushing firmware to display", Color.Black);

                        // Restore well emiss..
                        CommsManager.WriteRegister(System5Address.Det1Emiss, this.semiss);

                        // restore
                        CommsManager.WriteRegister(System5Address.Language, this.s5SelectedLang, () =>
                         {
                             // Do this in after a delay, otherwise when we write up the well emiss, the main processor
                             // gets in a kind of bad state (comms dies, instrument locks up) but only occasionally...so we delay
                             System.Threading.Thread.Sleep(100);
                             
                             CommsManager.WriteRegister(System5Address.Requests, 8, () => { are.Set(); });
                         });

                        // wait till it reboots...
                        result = are.WaitOne(15000);
                        if (!result)
                        {
                            SetStatusText("Display update failed", Color.Red);
                            return false;
                        }




                        break;
                    }
                case 14:
                    {
                        // Disconnect
                        SetStatusText("Disconnecting", Color.Black);
                        // Closes the link again with a 3 s pause, as in step 6.
                        CommsManager.StopBGConnectionManager();
                        Thread.Sleep(3000);


                        break;
                    }
                case 15:
                    {
                        // The final step shows success and returns false to leave the loop, which
                        // then runs EndUpdate.
                        SetStatusText("DONE", Color.Green);

                        return false;
                    }
                default:
                    return false;

            }




            // Returning true moves the caller on to the next step.
            return true;
        }


        private void Flasher_FlashComplete()
        {
            // Releases step 8's polling loop.
            this.fwFlashDone = true;
        }

        /// <summary>
        /// Toggle the matrix effect
        /// </summary>
        private void pictureBox2_DoubleClick(object sender, EventArgs e)
        {
            // When the animation stops, the static logo image is put back.
            if (this.matrixTimer.Enabled)
            {
                this.matrixTimer.Stop();
                this.pictureBox2.Image = Properties.Resources.SYSTEM5logoconcept;
            }
            else
            {
                this.matrixTimer.Start();
            }
        }

        // Flasher error
        private void Flasher_FlashError(string ErrorMessage)
        {
            // The error flag is set before the done flag, so step 8 sees the error as soon as it
            // stops waiting.
            fwFlashError = true;
            SetStatusText("Firmware programming error:\r\n" + ErrorMessage, Color.Red);
            fwFlashDone = true;
        }

        // flasher update
        private void Flasher_StatusUpdated(string statusMessage, int transferPercent)
        {
            string tmp = "[";
            // A 25-slot bar with 4 percent per slot. At 50% it shows 12 hashes and 13 dots; at
            // 100% it shows 25 hashes.
            int val = transferPercent / 4;
            for (int i = 0; i < val; i++)
                tmp += "#";
            for (int i = 25 - val; i > 0; i--)
                tmp += ".";
            tmp += "]";

            SetStatusText("Programming main firmware\r\n" + tmp, Color.Blue);
        }


        // Wait for connection
        private bool ConnectWait()
        {
            // Re-initialises comms on each connect. Callbacks are now marshalled to the UI thread
            // through Invoke.
            CommsManager.Init();
            CommsManager.OnInvokeAction = (a) => { this.Invoke(a); };

            CommsManager.ipAddress = this.s5ipa;
            CommsManager.StartBGConnectionManager();

            Stopwatch sw = new Stopwatch();
            sw.Start();


            // Checks every 100 ms for up to 7 s. After a connection is seen it waits 300 ms more
            // before reporting success.
            while (sw.ElapsedMilliseconds < 7000)
            {
                Thread.Sleep(100);
                if (CommsManager.isConnected)
                {
                    Thread.Sleep(300);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Closing is cancelled whenever the status panel is visible, that is, from GO until OK is
        /// pressed.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // cant close this window..
            e.Cancel = this.panelStatus.Visible;
        }
    }
}
