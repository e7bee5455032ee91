// Stand-in for the maker's compression library, which is not to be had: the two calls the
// service makes, done with System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Lasersoft.Core.Compression
{
    public static class PKZip
    {
        /// <summary>
        /// Writes a new zip holding each file under its own name, without folders.
        /// </summary>
        public static void CompressFiles(string zipFile, List<string> files)
        {
            using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
            }
        }

        /// <summary>
        /// Extracts every entry into the folder, overwriting files of the same name.
        /// </summary>
        public static void ExtractAllFilesToDirectory(string zipFile, string directory)
        {
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in archive.Entries)
                    entry.ExtractToFile(Path.Combine(directory, entry.FullName), true);
            }
        }
    }
}
