/*
 * Keeps a flag file next to the executable: the file's presence is the flag, its text is the
 * message, and every file error is swallowed.
 */
using System.IO;


namespace CloudDataRecoveryService.Helpers
{
    public class LastServiceBackupErrorHelper
    {
        static private string PathFileName
        {
            get
            {
                string FILE_FLAG_BACKUP_LAST_ERROR = "FLAG_FILE_BACKUP_LAST_ERROR";
                // Uses the same directory rule as LocalDatabase: the command line with quotes
                // removed, reduced to its directory.
                return Path.GetDirectoryName(System.Environment.CommandLine.Replace("\"", "")) + "\\" + FILE_FLAG_BACKUP_LAST_ERROR;
            }
        }

        static public void ClearLastError()
        {
            try
            {
                File.Delete(PathFileName);
            }
            catch
            {
            }
        }

        static public void GenerateLastError(string error)
        {
            try
            {
                File.WriteAllText(PathFileName, error);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false both when the file is absent and when the check throws.
        /// </summary>
        static public bool ExistsLastError()
        {
            try
            {
                return File.Exists(PathFileName);
            }
            catch
            {
            }
            return false;
        }
    }
}
