using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;

namespace BrameVex{
	class tftpserver
	{
        public event Action TransferComplete;
        public event Action TransferProgress;

        private UdpClient tftpc;
        private Thread tftpThread;
        private byte[] fileData;
        private bool isOk=false;
        private bool runThread=false;
        private int blockLen=512;
        private int lastBlock = 0;
		
		public bool isRunning
		{
			get {return isOk ;}
		}

        public int GetTransferPercent()
        {
            if (!isOk)
                return 0;
            int totalBlocks = fileData.Length / blockLen;
            totalBlocks++;
            int pct = (100 * lastBlock) / totalBlocks;
            return pct;
        }
		
		public tftpserver(IPAddress localIP, byte[] firmwareFile)
		{
			isOk=false;
			IPEndPoint tftpep=new IPEndPoint(localIP,69);

			try
			{
                fileData = firmwareFile;
				
				Console.WriteLine("TFTP: Starting server on "+localIP.ToString());
				tftpc=new UdpClient(tftpep);
				runThread=true;
				tftpThread = new Thread(TftpCommsThread);
				tftpThread.IsBackground=true;
				tftpThread.Start();
				isOk=true;
			}
			catch
			{
				Console.WriteLine("TFTP: Unable to start server");
			}
		}
		
		public void Stop()
		{
			runThread=false;
			isOk=false;
		}

        byte[] GenerateDataPacket(int blockNum)
        {
            int offset = (blockNum - 1) * blockLen;
            int remain = fileData.Length - offset;
            int outLen = Math.Min(blockLen, remain);
            if (outLen < 0)
                return null;
            byte[] outPacket = new byte[outLen + 4];
            outPacket[0] = 0;
            outPacket[1] = 3;
            outPacket[2] = (byte)(blockNum >> 8);
            outPacket[3] = (byte)(blockNum & 0xff);
            Buffer.BlockCopy(fileData, offset, outPacket, 4, outLen);
            return outPacket;
        }

        private void TftpCommsThread()
        {
            while (runThread)
            {
                if (tftpc.Available > 0)
                {
                    IPEndPoint remoteIPEP = new IPEndPoint(IPAddress.Any, 69);
                    byte[] recPacket = tftpc.Receive(ref remoteIPEP);
                    if (recPacket.Length < 2)
                        continue;
                    switch (recPacket[1])
                    {
                        case 1:
                            {
                                string filename = System.Text.Encoding.ASCII.GetString(recPacket, 2, recPacket.Length - 2);

                                Console.WriteLine("TFTP: File request received - " + filename);
                                if (filename.Contains("firmware"))
                                {
                                    Console.WriteLine("TFTP: Sending block 1");
                                    byte[] txPacket = GenerateDataPacket(1);
                                    tftpc.Send(txPacket, txPacket.Length, remoteIPEP);
                                    lastBlock = 1;
                                    if (TransferProgress != null)
                                        TransferProgress();
                                }
                                break;
                            }
                        case 4:
                            {
                                if (recPacket.Length < 4)
                                    break;
                                int blockNum = (recPacket[2] << 8) + recPacket[3];
                                blockNum++;
                                byte[] txPacket = GenerateDataPacket(blockNum);
                                if (txPacket == null)
                                {
                                    Console.WriteLine("TFTP: Transfer complete - shutting down");
                                    runThread = false;
                                    if (TransferComplete != null)
                                        TransferComplete();
                                }
                                else
                                {
                                    Console.WriteLine("TFTP: Sending block " + blockNum.ToString());
                                    lastBlock = blockNum;
                                    if (TransferProgress != null)
                                        TransferProgress();
                                    tftpc.Send(txPacket, txPacket.Length, remoteIPEP);
                                }
                                break;
                            }
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
            tftpc.Close();
            isOk = false;
            Console.WriteLine("TFTP: Server Stopped");
        }
    }
}
