namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// An instrument that is operated over Modbus TCP.
    /// </summary>
    public interface ILandModbus
    {
    }
}
