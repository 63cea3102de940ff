using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;

namespace BrameVex
{
    class Flasher
    {
        public delegate void StatusUpdatedDelegate(string statusMessage, int transferPercent);
        public delegate void FlashingErrorDelegate(string ErrorMessage);
        public delegate void FlashCompleteDelegate();

        public event StatusUpdatedDelegate StatusUpdated;
        public event FlashingErrorDelegate FlashError;
        public event FlashCompleteDelegate FlashComplete;

        tftpserver tftps;
        byte[] fileData;

		public Flasher()
		{
			
		}
        
		bool aaflag=false;

        public void FlashFirmware(string targetMAC, string firmwareFile)
        {
            Task updateTask = new Task(() => {
                FlashTask(targetMAC, firmwareFile);
            });
            updateTask.Start();
        }
        
        public void FlashFirmware(string targetMAC, byte[] firmwareFileData)
        {
            Task updateTask = new Task(() => {
                fileData = firmwareFileData;
                FlashTask(targetMAC, "HTTPHTTP");
            });
            updateTask.Start();
        }
        
        void FlashTask(string targetMAC, string firmwareFile)
        {
            UpdateStatus("Loading File");
            try
            {
                if (firmwareFile != "HTTPHTTP")
                    fileData = File.ReadAllBytes(firmwareFile);
                if (fileData.Length < 100)
                {
                    GenerateError("File too short");
                    return;
                }
            }
            catch
            {
                GenerateError("Unable to open firmware file");
                return;
            }

            UpdateStatus("Starting BootP Server");
            bootpserver bps;
            try
            {
                bps = new bootpserver();
            if (!bps.isRunning)
            {
                GenerateError("Unable to start bootp server");
                return;
            }
            }
            catch
            {
                GenerateError("Unable to start bootp server");
                return;
            }

            bps.AddressAllocated += bps_AddressAllocated;

            UpdateStatus("Sending Reboot Command");

            aaflag = false;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            while (!aaflag)
            {
                Thread.Sleep(400);
                try
                {
                    bps.BroadcastBootMessage(targetMAC);
                }
                catch (System.Exception e)
                {
                    bps.Stop();
                    // An invalid MAC address gives "Invalid MAC address".
                    GenerateError(e.Message);
                    return;
                }
                Thread.Sleep(100);
                if (sw.ElapsedMilliseconds > 3000)
                {
                    bps.Stop();
                    GenerateError("Unable to locate device with MAC address " + targetMAC);
                    return;
                }
            }

            if (!tftps.isRunning)
            {
                tftps.Stop();
                GenerateError("Unable to start TFTP Server");
                return;
            }
            aaflag = false;
            bps.Stop();

            sw.Restart();
            UpdateStatus("Starting Transfer");
            int lastPercent = 0;
            while (!aaflag)
            {
                Thread.Sleep(100);
                int p=tftps.GetTransferPercent();
                if (p != lastPercent)
                {
                    lastPercent = p;
                    sw.Restart();
                }
                if (sw.ElapsedMilliseconds > 3000)
                {
                    if(tftps!=null)
                    tftps.Stop();
                    GenerateError("Timeout sending file");
                    return;
                }
            }
            UpdateStatus("Done");
            tftps.Stop();
            if (FlashComplete != null)
                FlashComplete();
        }

        void bps_AddressAllocated(System.Net.IPAddress localIP, System.Net.IPAddress clientIP)
        {
            tftps = new tftpserver(localIP, fileData);
            tftps.TransferComplete += tftp_TransferComplete;
            tftps.TransferProgress += tftps_TransferProgress;
            aaflag = true;
        }

        void tftps_TransferProgress()
        {
            UpdateStatus("Sending File");
        }

        void tftp_TransferComplete()
        {
            aaflag = true;
        }

        void GenerateError(string Message)
        {
            UpdateStatus("Error");
            if (FlashError != null)
            {
                FlashError(Message);
            }
        }

        void UpdateStatus(string Message)
        {
            if (StatusUpdated != null)
            {
                int p=0;
                if(tftps!=null)
                    p=tftps.GetTransferPercent();

                StatusUpdated(Message,p); 
            }
        }
	}
}
