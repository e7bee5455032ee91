/*
 * Stores the application list and settings as one JSON file, LocalDb.json, next to the executable.
 * Every change re-reads the whole file, edits the matching entry and rewrites the whole file. A
 * model loaded earlier does not see later writes, and saving that older copy overwrites them.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Models.Customers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;


namespace CloudDataRecoveryService.Helpers
{
    public static class LocalDatabase
    {
        /// <summary>
        /// The command line with quotes removed, reduced to its directory; for "C:\svc\app.exe"
        /// this is C:\svc.
        /// </summary>
        static string defaultPath = Path.GetDirectoryName(System.Environment.CommandLine.Replace("\"", ""));
        public static string LocalDatabaseFilename = $"{defaultPath}\\LocalDb.json";

        /// <summary>
        /// A missing file gives an empty model. An unreadable one (locked or partly written)
        /// throws, so that no caller writes an empty model over the stored applications.
        /// </summary>
        public static LocalDatabaseModel Get()
        {
            try
            {
                if (!Directory.Exists(defaultPath))
                    Directory.CreateDirectory(defaultPath);
                return JsonConvert.DeserializeObject<LocalDatabaseModel>(File.ReadAllText(LocalDatabaseFilename));
            }
            catch (FileNotFoundException)
            {
                return new LocalDatabaseModel();
            }
        }

        /// <summary>
        /// Convert.ToBoolean(null) is false, so passing error null counts as success and stamps
        /// LastBackupDateTimeUtc. The next date is based on one day after the local time now.
        /// </summary>
        public static DateTime SchedulateNextBackupDate(string licenseNumber, bool? error = false)
        {
            var localDataContext = LocalDatabase.Get();
            // The license must be present in the store; the next line dereferences the result.
            var applicationItem = localDataContext.Applications.FirstOrDefault(x => x.LicenseNumber == licenseNumber);

            applicationItem.SchedulateNextBackupDateTimeUtc(DateTime.Now.AddDays(1));

            if (!Convert.ToBoolean(error))
                applicationItem.LastBackupDateTimeUtc = DateTime.UtcNow;

            LocalDatabase.Set(localDataContext);

            return applicationItem.NextBackupDateTimeUtc.Value;
        }

        public static void Set(LocalDatabaseModel localDatabase)
        {
            // The whole model is serialized and replaces the file's contents.
            string json = JsonConvert.SerializeObject(localDatabase);
            File.WriteAllText(LocalDatabaseFilename, json);
        }

        public static void InsertOrUpdateApplicationItem(ApplicationItem applicationItem)
        {
            // The license number is the key for the lookup below, so it must not be empty.
            if (string.IsNullOrEmpty(applicationItem.LicenseNumber))
                throw new Exception("License number is required.");

            var localDatabaseModel = LocalDatabase.Get();
            var applicationItemInStorage = localDatabaseModel.Applications.FirstOrDefault(x => x.LicenseNumber == applicationItem.LicenseNumber);
            // An existing entry gets only the seven fields copied below. Its LicenseNumber, Prefix
            // and any other fields keep their stored values.
            if (applicationItemInStorage == null)
                localDatabaseModel.Applications.Add(applicationItem);
            else
            {
                applicationItemInStorage.BackupType = applicationItem.BackupType;
                applicationItemInStorage.BackupDayOfWeek = applicationItem.BackupDayOfWeek;
                applicationItemInStorage.BackupTime = applicationItem.BackupTime;
                applicationItemInStorage.Name = applicationItem.Name;
                applicationItemInStorage.VatNumber = applicationItem.VatNumber;
                applicationItemInStorage.NextBackupDateTimeUtc = applicationItem.NextBackupDateTimeUtc;
                applicationItemInStorage.LastBackupDateTimeUtc = applicationItem.LastBackupDateTimeUtc;
            }
            LocalDatabase.Set(localDatabaseModel);
        }

        public static void Delete(string licenseNumber)
        {
            var localDataContext = LocalDatabase.Get();
            var applicationItem = localDataContext.Applications.FirstOrDefault(x => x.LicenseNumber == licenseNumber);
            // A license with no stored entry is passed to Remove as null, and the file is still
            // rewritten.
            localDataContext.Applications.Remove(applicationItem);
            LocalDatabase.Set(localDataContext);
        }

        public static void SuspendBackup(string licenseNumber)
        {
            var localDataContext = LocalDatabase.Get();
            var applicationItem = localDataContext.Applications.FirstOrDefault(x => x.LicenseNumber == licenseNumber);

            // Entry 0 of the backup-type data source is written as the suspended type. BackupAsync
            // checks BackupType.Value against BackupTypeItem.SUSPENDED, so the two must stay the
            // same.
            applicationItem.BackupType.Value = Constants.GetCbxBackupTypeDatasource[0].Value; // Suspended
            applicationItem.BackupType.Text = Constants.GetCbxBackupTypeDatasource[0].Text; // Suspended
            LocalDatabase.Set(localDataContext);
        }
    }
}
