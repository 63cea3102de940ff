namespace Sys5Comms
{
    /// <summary>
    /// Register handles. The ordinal indexes the map built from the "v1" line of the same name,
    /// so the lines of S5Updater.Addresses must keep this order.
    /// </summary>
    public enum System5Address
    {
        TReading,
        AReading,
        Det1Reading,
        Det2Reading,
        Signal,
        OutDataPointer,
        Status,
        ResponseT,
        CorF,
        Det1Emiss,
        Det2Emiss,
        FWVersion,
        SubVersion,
        Language,
        EODisplay,
        Requests,
        MACAddress1,
        MACAddress2,
        MACAddress3,
        MACAddress4,
        MACAddress5,
        MACAddress6,
        CalPwdStart,
        DispFWBuff,
        JPEGBuffer,
        OutDataStart,
        Det1OutDataStart,
        Det2OutDataStart
    }

    /// <summary>
    /// Bit handles, in the order of the "BitValuesv1" lines.
    /// </summary>
    public enum System5BitAddresses
    {
        RawMode,
        JPEGRequest,
        AteForceRead
    }

    /// <summary>
    /// Runs a completion callback, for example on the thread that owns a window.
    /// </summary>
    public delegate void DefaultInvoke(System.Action action);
}
