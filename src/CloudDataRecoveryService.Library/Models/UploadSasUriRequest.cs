/*
 * Request and response shapes for the backup service API, plus the rule that chooses the level of
 * the next backup. Requests carry a license number and, where needed, a blob id, a year or backup
 * ids. Responses extend ApiResponse, whose Status, Message and ErrorCode come with a typed
 * Response. LastBackup holds the latest backup of each level (L0, L1 and L2), and GetLevel
 * compares their ages and database counts with the current database count to pick 0, 1 or 2.
 * RestoreResponse mirrors that layout, with a download URI for each level of a restore.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace CloudDataRecoveryService.Models
{
    public class UploadSasUriRequest
    {
        public string LicenseNumber { get; set; }

    }

    public class ApiResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Untyped payload; the derived response classes below declare their own Response of a
        /// fixed type, which hides this one.
        /// </summary>
        public object Response { get; set; }
        public string ErrorCode { get; set; }
    }

    public class ApiResponseSendListMessages : ApiResponse
    {
        public SendListMessagesResponse Response { get; set; }
    }

    public class SendListMessagesResponse
    {
        public int successCount { get; set; }
        public int failCount { get; set; }
        /// <summary>
        /// Element type is object, so each entry keeps whatever JSON value the service sends for a
        /// failure.
        /// </summary>
        public List<object> failExceptions { get; set; }
    }

    public class ApiResponseCloudDataRecoveryBackups : ApiResponse
    {
        public List<CloudDataRecoveryBackupItem> Response { get; set; }
    }

    public class DownloadSasUriRequest
    {
        public string LicenseNumber { get; set; }

        public string BlobId { get; set; }
    }

    public class FileUploadedSuccessfullyRequest
    {
        public string LicenseNumber { get; set; }

        public string BlobId { get; set; }

        public string AppName { get; set; }

        /// <summary>
        /// Nullable, so a request can leave the size out.
        /// </summary>
        public int? KBSize { get; set; }

        public int Level { get; set; }

        public List<CloudDataRecoveryService.Helpers.DatabaseInfo> DatabaseList { get; set; }
        public int BackupType { get; set; }
    }

    public class CloudDataRecoveryBackupItem
    {
        public int Id { get; set; }
        public System.DateTime CreationDateTime { get; set; }
        public string LicenseNumber { get; set; }
        public string AppName { get; set; }
        public int? KBSize { get; set; }
        public int Level { get; set; }
        public string FileName { get; set; }
        public List<CloudDataRecoveryService.Helpers.DatabaseInfo> DatabaseList { get; set; }
        public int BackupType { get; set; }
        public bool Deleted { get; set; }
    }

    public class GetBackupRequest
    {
        public string LicenseNumber { get; set; }
    }

    public class GetCloudDataRecoveryBackupsRequest
    {
        /// <summary>
        /// Nullable; a request can leave the year unset.
        /// </summary>
        public int? Year { get; set; }
        public string LicenseNumber { get; set; }
    }


    public class BackupLevelModel
    {
        public int Level { get; set; }
        public string BlobId { get; set; }
        public DateTime CreationDateTime { get; set; }
        public List<CloudDataRecoveryService.Helpers.DatabaseInfo> DatabaseList { get; set; }
    }

    public class LastBackup
    {
        public BackupLevelModel BackupL0 { get; set; }
        public BackupLevelModel BackupL1 { get; set; }

        public BackupLevelModel BackupL2 { get; set; }

        /// <summary>
        /// Nullable date; GetLevel does not read it.
        /// </summary>
        public DateTime? LastBackupWithoutLevel { get; set; }
        /// <summary>
        /// Picks the next backup level by checking in this order. A missing next date gives null,
        /// and having no backup at all gives 0. An L0 at least 168 days old gives 0, and a missing
        /// L1 gives 1. An L1 whose database count differs from databasesCount gives 0, and an L1 at
        /// least 28 days old gives 1. An L2 with a different database count gives 0; otherwise the
        /// result is 2. Example: an L0 20 days old and an L1 30 days old, both with 3 databases,
        /// with databasesCount 3, returns 1.
        /// </summary>
        public int? GetLevel(string licenseNumber, DateTime? NextBackupDateTimeUtc, int databasesCount)
        {
            // Only the presence of the next date is checked; its value is not used further.
            if (!NextBackupDateTimeUtc.HasValue)
            {
                Serilog.Log.Error("Error GetLevel NextBackupDateTimeUtc is NULL => {licenseNumber}", licenseNumber);
                return null;
            }

            // With no previous backup of any level, the first backup taken is a level 0.
            if (BackupL0 == null && BackupL1 == null && BackupL2 == null)
            {
                Serilog.Log.Information("GetLevel (BackupL0 == null && BackupL1 == null && BackupL2 == null) L0 => {licenseNumber}", licenseNumber);
                return 0;
            }

            if (BackupL0 != null)
            {
                // 168 days is 24 weeks; an older L0 starts a new level 0.
                if ((DateTime.UtcNow - BackupL0.CreationDateTime).TotalDays >= 168)
                {
                    Serilog.Log.Information("GetLevel (DateTime.UtcNow - BackupL0.CreationDateTime).TotalDays >= 168) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }
            }


            // Reached with a recent L0 or with no L0 at all, since the L0 age check is skipped
            // when L0 is null.
            if (BackupL1 == null)
                return 1;


            if (BackupL1 != null)
            {
                // A change in the number of databases since the L1 starts a new level 0.
                if (BackupL1.DatabaseList.Count() != databasesCount)
                {
                    Serilog.Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }

                if ((DateTime.UtcNow - BackupL1.CreationDateTime).TotalDays >= 28)
                {
                    Serilog.Log.Information("GetLevel (DateTime.UtcNow - BackupL1.CreationDateTime).TotalDays >= 28) L1 => {licenseNumber}", licenseNumber);
                    return 1;
                }
            }

            // A missing L2 skips this check and falls through to level 2.
            if (BackupL2 != null)
            {
                if (BackupL2.DatabaseList.Count() != databasesCount)
                {
                    Serilog.Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }
            }

            Serilog.Log.Information("GetLevel  L2 => {licenseNumber}", licenseNumber);
            return 2;
        }

        /// <summary>
        /// Same sequence of checks as GetLevel, but the age limits are in seconds (420 for L0, 300
        /// for L1), so the chosen level changes within minutes.
        /// </summary>
        public int? DEBUG_GetLevel(string licenseNumber, DateTime? NextBackupDateTimeUtc, int databasesCount)
        {
            if (!NextBackupDateTimeUtc.HasValue)
            {
                Serilog.Log.Error("Error GetLevel NextBackupDateTimeUtc is NULL => {licenseNumber}", licenseNumber);
                return null;
            }

            if (BackupL0 == null && BackupL1 == null && BackupL2 == null)
            {
                Serilog.Log.Information("GetLevel (BackupL0 == null && BackupL1 == null && BackupL2 == null) L0 => {licenseNumber}", licenseNumber);
                return 0;
            }

            if (BackupL0 != null)
            {
                if ((DateTime.UtcNow - BackupL0.CreationDateTime).TotalSeconds >= 420)
                {
                    Serilog.Log.Information("GetLevel (DateTime.UtcNow - BackupL0.CreationDateTime).TotalDays >= 420) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }
            }


            if (BackupL1 == null)
                return 1;


            if (BackupL1 != null)
            {
                if (BackupL1.DatabaseList.Count() != databasesCount)
                {
                    Serilog.Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }

                if ((DateTime.UtcNow - BackupL1.CreationDateTime).TotalSeconds >= 300)
                {
                    Serilog.Log.Information("GetLevel (DateTime.UtcNow - BackupL1.CreationDateTime).TotalDays >= 300) L1 => {licenseNumber}", licenseNumber);
                    return 1;
                }
            }

            if (BackupL2 != null)
            {
                if (BackupL2.DatabaseList.Count() != databasesCount)
                {
                    Serilog.Log.Information("GetLevel (BackupL0.DatabaseList.Count() != databasesCount) L0 => {licenseNumber}", licenseNumber);
                    return 0;
                }
            }

            Serilog.Log.Information("GetLevel  L2 => {licenseNumber}", licenseNumber);
            return 2;
        }
    }

    public class ApiResponseLastBackup : ApiResponse
    {
        public LastBackup Response { get; set; }
    }



    public class ApiResponseRestore : ApiResponse
    {
        public RestoreResponse Response { get; set; }
    }

    public class LastBackupRequest
    {
        public string LicenseNumber { get; set; }
    }

    public class GetRestoreFilesRequest
    {
        public int Id { get; set; }
        public string LicenseNumber { get; set; }
    }

    public class RestoreLevelModel
    {
        public int Level { get; set; }
        public string BlobId { get; set; }
        public string SasDownloadUri { get; set; }
        public DateTime CreationDateTime { get; set; }
    }

    /// <summary>
    /// Holds the level 0, 1 and 2 entries of a restore, each with its blob id and download URI,
    /// alongside one database list and a single Level.
    /// </summary>
    public class RestoreResponse
    {
        public RestoreLevelModel RestoreL0 { get; set; }
        public RestoreLevelModel RestoreL1 { get; set; }

        public RestoreLevelModel RestoreL2 { get; set; }

        public List<CloudDataRecoveryService.Helpers.DatabaseInfo> DatabaseList { get; set; }

        public int Level { get; set; }
    }



}
