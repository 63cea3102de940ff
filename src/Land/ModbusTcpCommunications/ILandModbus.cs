using System;
using System.Net;

namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// An instrument that is operated over Modbus TCP.
    /// </summary>
    public interface ILandModbus
    {
        event EventHandler<DeviceEventArgs> DeviceEvent;
        bool IsConnected { get; }
        DeviceEventArgs Connect(IPAddress address);
        DeviceEventArgs Disconnect();
        DeviceEventArgs Read(ushort startAddress, ushort registerCount, out short[] values);
        DeviceEventArgs Write(ushort startAddress, ushort registerCount, short[] values);
    }
}
