namespace Galsavio.Communication.Center.SerialEngine
{
    /// <summary>
    /// The licence types. Stored and received by name (Enum.Parse); Enterprise and
    /// Enterprise_Edition name the same licence.
    /// </summary>
    public enum LicenseType
    {
        NONE,
        Lite,
        Trial,
        Standard_5,
        Standard_10,
        Standard_25,
        Pro_25,
        Pro_50,
        Pro_100,
        Pro_250,
        Pro_500,
        Standard_Edition,
        Pro_Edition,
        Enterprise_Edition,
        Enterprise = Enterprise_Edition,
        Demo,
        Seat,
        Custom,
        Blocked,
        USB,
        ACCESS_CONTROLLER,
        Time_Trial,
        Floating_Time_Trial,
        Floating_Time_Online,
        LITE_15_DAYS_TRIAL,
        PRO_30_DAYS_TRIAL,
        PLUGIN
    }
}
