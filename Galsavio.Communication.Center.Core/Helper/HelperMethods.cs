namespace Galsavio.Communication.Center.Core.Helper
{
    public static class HelperMethods
    {
        /// <summary>
        /// Formats a byte count for display, e.g. 1536 gives "1.5 KB" and 3145728 gives "3 MB".
        /// </summary>
        public static string CalculateSize(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return string.Format("{0:0.##} {1}", size, units[unit]);
        }
    }
}
