namespace DCC_SerialEngine
{
    /// <summary>
    /// The handheld client programs (editions) an activation key is made for.
    /// </summary>
    public enum ClientSoftwareType
    {
        None,
        Display,
        lane,
        License,
        Secure,
        DcaUpdateSmallVersion,
        DcaUpdateFullVersion,
        GalsavioMobileNMEA,
        GalsavioClientIntegratorServiceCSD,
        DCCLojistikPDACoklu
    }
}
