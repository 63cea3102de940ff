using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;

namespace BrameVex
{
	class bootpserver
	{		
		internal delegate void BootpAddressAllocatedDelegate(IPAddress localIP,IPAddress clientIP);
		internal event BootpAddressAllocatedDelegate AddressAllocated;
		
		List<UdpClient> udpClients;
		List<IPEndPoint> udpLocalEndpoints;
		Thread bootpThread;
		byte []targetMacBytes=new byte[6];
		bool runThread=false;
		bool initOk=false;
		
		public bool isRunning
		{
			get { return initOk; }
		}
		
		public bootpserver()
		{
			initOk=false;
			Console.WriteLine("BootP: Opening listener on port 67");
			try
			{
				udpClients=new List<UdpClient>();
				udpLocalEndpoints=new List<IPEndPoint>();
				
				string hostName = Dns.GetHostName();
				IPHostEntry myIPs = Dns.GetHostEntry(hostName);
				
				for(int i=0;i<myIPs.AddressList.Length;i++)
				{
					if(myIPs.AddressList[i].AddressFamily!=AddressFamily.InterNetwork)
						continue;
					UdpClient udpc = new UdpClient(new IPEndPoint(myIPs.AddressList[i],67));
					udpLocalEndpoints.Add(new IPEndPoint(myIPs.AddressList[i],67));
					udpc.EnableBroadcast=true;
					udpClients.Add(udpc);
					Console.WriteLine("BootP: Opened listener on interface "+myIPs.AddressList[i].ToString());
				}
				runThread=true;
				
				bootpThread = new Thread(bootpServerThread);
				bootpThread.IsBackground=true;
				bootpThread.Start();
				Console.WriteLine("BootP: Server Running");
				initOk=true;
			}
			catch
			{
				foreach(UdpClient udpc in udpClients)
					udpc.Close();
				Console.WriteLine("BootP: Server Failed to start");
			}
		}
		
		internal void Stop()
		{
			runThread=false;
		}
		
		~bootpserver()
		{
			runThread=false;
		}
		
		private void bootpServerThread()
		{
			while(runThread)
			{
				Thread.Sleep(20);

				for(int i=0;i<udpClients.Count;i++)
				{
					UdpClient udpc=udpClients[i];
					if(udpc.Available>0)
					{
						IPEndPoint ep=new IPEndPoint(IPAddress.Any,0);
						byte []udpPacket=udpc.Receive(ref ep);
						Console.WriteLine("BootP: Packet received on "+udpLocalEndpoints[i].Address.ToString());
						if(udpLocalEndpoints[i].Address.ToString().StartsWith("10.1."))
						{
							Console.WriteLine("Local Packet");
						}
						if(udpPacket.Length!=300)
							continue;
						if(udpPacket[0]!=01)
							continue;
						bool match=true;
						const int headerSize=28;
						for(int j=0;j<6;j++)
						{
							if(targetMacBytes[j]!=udpPacket[j+headerSize])
								match=false;
						}
						if(!match)
							continue;
						Console.WriteLine("BootP: Got packet from taget address");
						
						udpPacket[0]=2; //reply
						byte []tempbytes=udpLocalEndpoints[i].Address.GetAddressBytes();
						if(tempbytes[3]==211)
							tempbytes[3]=221;
						else
							tempbytes[3]=211;
						IPAddress newIP=new IPAddress(tempbytes);
						System.Array.Copy(tempbytes,0,udpPacket,16,tempbytes.Length); //your ip
						tempbytes=udpLocalEndpoints[i].Address.GetAddressBytes();
						System.Array.Copy(tempbytes,0,udpPacket,20,tempbytes.Length); //from ip
						
						tempbytes=System.Text.Encoding.ASCII.GetBytes("firmware.bin");
						System.Array.Copy(tempbytes,0,udpPacket,108,tempbytes.Length); //filename
						
						if(AddressAllocated!=null)
							AddressAllocated(udpLocalEndpoints[i].Address,newIP);
						udpc.Send(udpPacket,udpPacket.Length,new IPEndPoint(IPAddress.Parse("255.255.255.255"),68));
														
						lock(udpClients)
						for(int j=0;j<udpClients.Count;j++)
						{
							UdpClient u2=udpClients[j];
							if(u2!=udpc)
							{
								u2.Close();
								udpClients.RemoveAt(j);
								udpLocalEndpoints.RemoveAt(j);
								j=-1;
							}
						}
						break;
						
					}
				}
			}
			for(int i=0;i<udpClients.Count;i++)
			{
				UdpClient udpc=udpClients[i];
				udpc.Close();
			}
			Console.WriteLine("BootP: Server Stopped");
		}
		
		internal void BroadcastBootMessage(string macString)
		{
			byte []macBytes=GetMacBytes(macString);
			targetMacBytes=GetMacBytes(macString);

			byte []udpPacket=new byte[30];
			
			int i;
			for(i=0;i<6;i++)
				udpPacket[i]=0xaa; //pump byte
			for(i=0;i<4;i++)
				System.Array.Copy(macBytes,0,udpPacket,i*6 + 6,macBytes.Length);
			
			IPEndPoint rebootep=new IPEndPoint(IPAddress.Parse("255.255.255.255"),9);
			
			lock(udpClients)
			for(i=0;i<udpClients.Count;i++)
			{
				Console.WriteLine("BootP: Sending boot message on "+udpLocalEndpoints[i].Address.ToString());
				UdpClient udpc=new UdpClient(new IPEndPoint(udpLocalEndpoints[i].Address,56968));
				udpc.Send(udpPacket,udpPacket.Length,rebootep);
				udpc.Close();
			}
		}
		
		private static byte[] GetMacBytes(string macString)
		{
			// Strip out any delimiter characters
			macString = macString.Replace(":", "");
			macString = macString.Replace("-", "");
			macString = macString.Replace(" ", "");
			macString = macString.Trim();
			
			byte []macBytes=new byte[6];
			
			if (macString.Length != 12)
				throw new FormatException("Invalid MAC address");
			
			for (int i = 0; i < 6; i++)
			{
				string byteString = macString.Substring(i * 2, 2);
				byte temp = 0;
				
				if (!byte.TryParse(byteString, NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture.NumberFormat, out temp))
				{
					throw new FormatException("Invalid MAC address");
				}
				macBytes[i]=temp;
			}
			return macBytes;
		}
	}
}
