using System.IO;
using System.IO.Compression;

namespace ZipLibrary
{
    /// <summary>
    /// Unpacks the update and plugin zip files
    /// </summary>
    public static class ZipLibrary
    {
        /// <summary>
        /// Unpacks zipFile into destination, keeping its folders. With overwrite, files already
        /// there are replaced; without it, an existing file throws an IOException.
        /// </summary>
        public static void Unzip(string zipFile, string destination, bool overwrite)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string path = Path.Combine(destination, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    // Folder entries have no name
                    if (entry.Name.Length != 0)
                        entry.ExtractToFile(path, overwrite);
                }
            }
        }
    }
}
