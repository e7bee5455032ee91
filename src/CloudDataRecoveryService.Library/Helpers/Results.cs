/*
 * Plain data holders with no behaviour of their own. BackupResult carries success, the next
 * scheduled UTC time or an error text. AsynchTaskResult carries a flag with a message. The two
 * remaining classes hold a database alias and a hotel backup setting keyed by application prefix.
 */
using System;

namespace CloudDataRecoveryService.Helpers
{
    public class BackupResult
    {
        public bool Success { get; set; }
        public DateTime? NextBackupDateTimeUtc { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class AsynchTaskResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// One database of a backup set, named by its Firebird alias.
    /// </summary>
    public class DatabaseInfo
    {
        public string Alias { get; set; }
    }

    public class HotelBackupConfiguration
    {
        public string ApplicationPrefix { get; set; }

        public HotelBackupConfiguration(string applicationPrefix)
        {
            ApplicationPrefix = applicationPrefix;
        }
    }
}
