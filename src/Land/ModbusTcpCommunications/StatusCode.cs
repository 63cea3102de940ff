namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// The outcome of an operation on an instrument. Success is 0.
    /// </summary>
    public enum StatusCode
    {
        Success = 0,
        OperationFailed,
        UnsupportedDeviceOperation,
        UnsupportedSdkOperation,
        Timeout,
        OperationCurrentlyUnavailable,
        InvalidParameters,
        NotConnected
    }
}
