namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// The Modbus function codes that a request can carry.
    /// </summary>
    public enum FunctionCode : byte
    {
        Undefined = 0,
        ReadHoldingRegisters = 3,
        WriteSingleRegister = 6,
        WriteMultipleRegisters = 16
    }
}
