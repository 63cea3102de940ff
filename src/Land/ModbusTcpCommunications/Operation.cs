namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// The operation that a device event relates to.
    /// </summary>
    public enum Operation
    {
        Connect,
        Disconnect,
        Read,
        Write
    }
}
