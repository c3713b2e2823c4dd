namespace Galsavio.Communication.Center.ViewModels
{
    /// <summary>
    /// Used to defined a structure getting the
    /// serial and appid from the serial number generator application
    /// </summary>
   internal class MobileSNGeneratorResult
    {
        /// <summary>
        /// Filled from the serial number generator application's output; both values stay null
        /// until assigned.
        /// </summary>
        public string AppID { get; set; }
        public string Serial { get; set; }
        public MobileSNGeneratorResult() { }
    }
}
