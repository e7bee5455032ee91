/*
 * Runs full and incremental Firebird nbackup backups of one licensed application to cloud storage,
 * and restores them. The constructor loads the local JSON store once and picks the application
 * entry by license number; every other method reads that snapshot. A backup asks the hub for the
 * last backup to choose a level, dumps each alias to an NBK file in a fresh working directory,
 * zips the directory, uploads it through a SAS URI, reports it to the hub and deletes the
 * directory. A restore downloads the zips for levels 0 up to the requested level, merges each
 * alias's NBK chain into an FDB, stops the Firebird guardian service, copies the files into the
 * installation directory and starts the service again.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using Lasersoft.Azure.CloudStorage;
using Lasersoft.Core.Compression;
using Lasersoft.Core.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace CloudDataRecoveryService.Helpers
{
    public class DatabaseManagerHelper
    {
        /// <summary>
        /// Extension of every NBK written by a backup. Restore builds its input names with a
        /// literal ".NBK", so the two must stay the same.
        /// </summary>
        private const string BACKUP_EXTENSION = "NBK";
        /// <summary>
        /// The only alias backed up for prefix "R" applications. IsFBFreeConnection also connects
        /// to it, and Restore copies a literal "SHOPAUTO.FDB".
        /// </summary>
        private const string RETAIL_SHOP_ALIAS = "SHOPAUTO";

        /// <summary>
        /// Snapshot read once in the constructor. LocalDatabase.SchedulateNextBackupDate re-reads
        /// and rewrites the file, so this copy can become stale within one run.
        /// </summary>
        private LocalDatabaseModel localDatabaseModel;
        /// <summary>
        /// Stays null when no stored application has the given license. Every method dereferences
        /// it, so the helper only works for a license that is present in the local store.
        /// </summary>
        private ApplicationItem applicationItem;

        /// <summary>
        /// Set only when the constructor gets a non-blank license number; otherwise it stays null.
        /// </summary>
        public ApiResponseLicense apiResponseLicense
        {
            get;
            set;
        }

        public DatabaseManagerHelper(string licenseNumber)
        {
            localDatabaseModel = LocalDatabase.Get();

            applicationItem = localDatabaseModel.Applications.FirstOrDefault(x => x.LicenseNumber == licenseNumber);

            if (!string.IsNullOrWhiteSpace(licenseNumber))
                apiResponseLicense = Utils.GetLicenseData(licenseNumber);
        }

        /// <summary>
        /// Forces a level 0 backup whatever the hub reports as the last backup. License validation
        /// runs first, using the current cloud usage in KB. Unlike BackupAsync, errors are logged
        /// and rethrown instead of being turned into a result.
        /// </summary>
        public async Task BackupLevelZeroAsynch()
        {
            try
            {
                // The KB already used in the cloud is passed to license validation. Any exception
                // from either call ends the run before any file is written.
                int cloudStorageUsed = await Utils.CalculateKBUsed(applicationItem.LicenseNumber);
                Utils.ValidateAndGetLicense(applicationItem.LicenseNumber, applicationItem.VatNumber, level: 0, freeExecution: true, cloudStorageUsed: cloudStorageUsed);

                // Prefix "R" takes the single-alias retail path; any other prefix takes the hotel
                // path.
                if (applicationItem.Prefix == "R")
                    await BackupRetailAsync(level: 0);
                else
                    await BackupHotelAsynch(level: 0);
            }
            catch (Exception ex)
            {
                Log.Error("Backup() PREFIX {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Failures inside the try do not escape: they return Success false with the message, and
        /// the next date is still scheduled. A suspended application returns Success true with a
        /// null next date, so nothing is rescheduled.
        /// </summary>
        public async Task<BackupResult> BackupAsync()
        {
            try
            {
                // Checked before any license or network call, so a suspended application touches
                // neither.
                if (applicationItem.BackupType.Value == BackupTypeItem.SUSPENDED)
                {
                    Log.Information("Backup is suspended => " + applicationItem.LicenseNumber);
                    return new BackupResult() { Success = true, NextBackupDateTimeUtc = null };
                }

                int cloudStorageUsed = await Utils.CalculateKBUsed(applicationItem.LicenseNumber);
                Utils.ValidateAndGetLicense(applicationItem.LicenseNumber, applicationItem.VatNumber, level: 0, freeExecution: true, cloudStorageUsed: cloudStorageUsed);

                // Throws with the hub's message when the hub reports failure; the catch below
                // turns that into a failed result.
                var lastBackup = GetLastBackup();

                if (applicationItem.Prefix == "R")
                {
                    // Retail backs up exactly one alias, so the database count passed to GetLevel
                    // is 1.
                    int? levelResult = lastBackup.GetLevel(applicationItem.LicenseNumber, applicationItem.NextBackupDateTimeUtc, 1);
                    if (levelResult == null)
                    {
                        Log.Error("lastBackup.GetLevel(" + applicationItem.LicenseNumber + "...) HA RITORNATO UN VALORE NULLO.");
                    }

                    // A null level skips the backup, but execution still falls through to
                    // scheduling and returns Success true.
                    if (levelResult != null)
                        await BackupRetailAsync(levelResult.Value);
                }
                else
                {
                    // Counts the prefix_CFG database, which is backed up alongside every row of
                    // AZIENDE. For example, 3 hotel databases give GetLevel a count of 4.
                    int databaseCFG = 1;
                    var hotelBackupConfiguration = GetHotelBackupConfiguration(applicationItem.Prefix, localDatabaseModel);
                    string connectionString = localDatabaseModel.FirebirdConfiguration.GetConnectionString($"{applicationItem.Prefix}_CFG", applicationItem.Prefix, true);
                    var databaseList = FirebirdProvider.GetHotelDatabases(hotelBackupConfiguration, connectionString);
                    int? levelResult = lastBackup.GetLevel(applicationItem.LicenseNumber, applicationItem.NextBackupDateTimeUtc, databaseList.Count() + databaseCFG);

                    if (levelResult != null)
                        await BackupHotelAsynch(levelResult.Value);
                }

                // Only reached after a backup, or a skipped backup, without an exception. It
                // stamps LastBackupDateTimeUtc and returns the new next date.
                var nextBackupDate = LocalDatabase.SchedulateNextBackupDate(applicationItem.LicenseNumber);
                Log.Information($"Next backup SchedulateNextBackupDateTime LOCAL => {nextBackupDate.ToLocalTime()}");
                return new BackupResult() { Success = true, NextBackupDateTimeUtc = nextBackupDate };
            }
            catch (Exception ex)
            {
                Log.Error("Backup() PREFIX {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                // Passing error true moves the next date but leaves LastBackupDateTimeUtc
                // unchanged, so the failure does not count as a completed backup.
                var nextBackupDate = LocalDatabase.SchedulateNextBackupDate(applicationItem.LicenseNumber, true);
                return new BackupResult() { Success = false, NextBackupDateTimeUtc = nextBackupDate, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Success is true only when every attachment on the alias belongs to the configured
        /// Firebird user. Retail checks SHOPAUTO and hotels check prefix_CFG. An exception becomes
        /// Success false with its message.
        /// </summary>
        public AsynchTaskResult IsFBFreeConnection()
        {
            try
            {
                string databaseAlias = applicationItem.Prefix == "R" ? RETAIL_SHOP_ALIAS : $"{applicationItem.Prefix}_CFG";
                string connectionString = localDatabaseModel.FirebirdConfiguration.GetConnectionString(databaseAlias, applicationItem.Prefix, false);
                return new AsynchTaskResult() { Success = FirebirdProvider.IsFreeConnection(connectionString, applicationItem) };
            }
            catch (Exception ex)
            {
                Log.Error("IsBusyConnection() License {LicenseNumber} {ex}", applicationItem.LicenseNumber, ex);
                return new AsynchTaskResult() { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Builds a new hub client for each call and throws with the hub's message when Status is
        /// false.
        /// </summary>
        public CloudDataRecoveryService.Models.LastBackup GetLastBackup()
        {
            NotificationHubHelper notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
            var response = notificationHubHelper.GetLastBackup();
            if (!response.Status)
                throw new Exception(response.Message);

            return response.Response;
        }

        /// <summary>
        /// Backs up prefix_CFG first and then each database listed in AZIENDE, one NBK per alias,
        /// all at the same level. The directory name uses local time and the zip name uses UTC
        /// time.
        /// </summary>
        private async Task BackupHotelAsynch(int level)
        {
            Log.Logger.Information($"Starting => BackupHotel({level}) LICENSE=> {applicationItem.LicenseNumber} PREFIX => {applicationItem.Prefix}");

            var hotelBackupConfiguration = GetHotelBackupConfiguration(applicationItem.Prefix, localDatabaseModel);

            // backup file directory
            string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_BACKUP_{level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
            // Everything in this directory is zipped below, so it must hold only this run's NBK
            // files.
            if (!Directory.Exists(localBackupDirectory))
                Directory.CreateDirectory(localBackupDirectory);


            // Database backup file
            List<DatabaseInfo> backupedDatabseList = new List<DatabaseInfo>();
            // search and backupDatabase
            string backupFile = localBackupDirectory + $"{applicationItem.Prefix}_CFG_{level}.{BACKUP_EXTENSION}";
            // Each backed-up alias is recorded in backupedDatabseList, which goes to the hub with
            // the upload. Restore later reads a DatabaseList from the hub to find each alias's NBK
            // files.
            backupOnLocalHardDisk($"{applicationItem.Prefix}_CFG", level, backupFile);
            backupedDatabseList.Add(new DatabaseInfo() { Alias = $"{applicationItem.Prefix}_CFG" });
            string connectionString = localDatabaseModel.FirebirdConfiguration.GetConnectionString($"{applicationItem.Prefix}_CFG", applicationItem.Prefix, true);
            List<DatabaseInfo> databaseList = FirebirdProvider.GetHotelDatabases(hotelBackupConfiguration, connectionString);
            foreach (var database in databaseList)
            {
                // Gives "<alias>_<level>.NBK"; for example alias H_SEA at level 1 becomes
                // H_SEA_1.NBK. This is the pattern Restore looks for.
                string databaseBackupFile = localBackupDirectory + $"{database.Alias}_{level}.{BACKUP_EXTENSION}";
                backupOnLocalHardDisk(database.Alias, level, databaseBackupFile);
                backupedDatabseList.Add(new DatabaseInfo() { Alias = database.Alias });
            }

            // zip
            var backupZippedFilename = $"{applicationItem.LicenseNumber}_{level}_{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}.ZIP";
            var backupZippedFile = localBackupDirectory + "\\" + backupZippedFilename;
            // The file list is taken before the zip exists, so the archive holds only the NBK
            // files.
            var fileToZip = Directory.GetFiles(localBackupDirectory).ToList();
            PKZip.CompressFiles(backupZippedFile, fileToZip);
            // Whole kilobytes by integer division; for example 1,536,000 bytes gives 1500, and a
            // file under 1024 bytes gives 0.
            int backupZippedFileSize = Convert.ToInt32(new FileInfo(backupZippedFile).Length / 1024);

            // upload
            await uploadDatabaseZippedFileAsync(backupZippedFile, backupZippedFileSize, backupZippedFilename, level, backupedDatabseList);
            // Reached only when the upload succeeds. If an earlier step throws, the directory and
            // its NBK and ZIP files stay in the working space.
            Directory.Delete(localBackupDirectory, true);
            Log.Logger.Information($"BackupHotel() end.");
        }

        /// <summary>
        /// Same steps as BackupHotelAsynch, but with only the SHOPAUTO alias.
        /// </summary>
        private async Task BackupRetailAsync(int level)
        {
            Log.Logger.Information($"Starting => BackupRetail({level}) LICENSE=> {applicationItem.LicenseNumber} PREFIX => {applicationItem.Prefix}");

            // backup file directory
            string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_BACKUP_{level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
            if (!Directory.Exists(localBackupDirectory))
                Directory.CreateDirectory(localBackupDirectory);

            // Database backup file
            List<DatabaseInfo> backupedDatabseList = new List<DatabaseInfo>();
            // search and backupDatabase
            string backupFile = localBackupDirectory + $"{RETAIL_SHOP_ALIAS}_{level}.{BACKUP_EXTENSION}";
            backupOnLocalHardDisk(RETAIL_SHOP_ALIAS, level, backupFile);
            backupedDatabseList.Add(new DatabaseInfo() { Alias = RETAIL_SHOP_ALIAS });

            // filename zip
            var backupZippedFilename = $"{applicationItem.LicenseNumber}_{level}_{DateTime.UtcNow.ToString("yyyyMMddHHmmss")}.ZIP";
            // file zip
            var backupZippedFile = localBackupDirectory + "\\" + backupZippedFilename;
            // add files to be zipped
            var fileToZip = Directory.GetFiles(localBackupDirectory).ToList();
            // create the zip
            PKZip.CompressFiles(backupZippedFile, fileToZip);

            // get the size of the file that will be uploaded
            int backupZippedFileSize = Convert.ToInt32(new FileInfo(backupZippedFile).Length / 1024);

            // upload 
            await uploadDatabaseZippedFileAsync(backupZippedFile, backupZippedFileSize, backupZippedFilename, level, backupedDatabseList);

            // delete backup directory
            Directory.Delete(localBackupDirectory, true);

            Log.Logger.Information($"BackupRetail() end.");
        }


        /// <summary>
        /// Gets a SAS upload URI from the hub, uploads the zip as blobIdFilename, then registers
        /// the blob with the hub. Any failure is logged and replaced by the exception that
        /// ErrorHelper.GetInnerException returns before it is rethrown.
        /// </summary>
        private async Task uploadDatabaseZippedFileAsync(string backupZippedFile, int backupZippedFileSize, string blobIdFilename, int level, List<DatabaseInfo> databaseList)
        {
            try
            {
                var filename = Path.GetFileName(backupZippedFile);
                var stopwatch = Stopwatch.StartNew();
                Log.Information($"Starting upload file {filename} on cloud. TOTAL SIZE {backupZippedFileSize} KB");

                NotificationHubHelper notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
                var apiResponse = notificationHubHelper.GetUploadSasUri();
                if (!apiResponse.Status)
                    throw new Exception(apiResponse.Message);

                // The whole zip is read into memory as one byte array before uploading.
                await BlobHelper.UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(Convert.ToString(apiResponse.Response), blobIdFilename, File.ReadAllBytes(backupZippedFile), applicationItem.LicenseNumber);

                stopwatch.Stop();
                Log.Logger.Information($"Uploaded file {filename} in {stopwatch.Elapsed.TotalMinutes} minutes");

                // The hub is told about the backup only after the blob upload returns. The record
                // carries level, size, alias list and backup type.
                apiResponse = notificationHubHelper.FileUploadedSuccessfully(new FileUploadedSuccessfullyRequest
                {
                    AppName = applicationItem.Name,
                    BlobId = blobIdFilename,
                    KBSize = backupZippedFileSize,
                    Level = level,
                    LicenseNumber = applicationItem.LicenseNumber,
                    DatabaseList = databaseList,
                    BackupType = applicationItem.BackupType.Value
                });

                if (!apiResponse.Status)
                    throw new Exception(apiResponse.Message);
                Log.Information("FileUploadedSuccessfully " + filename + " on cloud.");

            }
            catch (Exception ex)
            {
                Log.Error("Error while uploading data on the cloud: {ex}", ex);
                ex = ErrorHelper.GetInnerException(ex);
                throw ex;
            }
        }
        
        /// <summary>
        /// Runs nbackup -b for one alias. Failures are logged and rethrown, so the run fails and
        /// uploads nothing.
        /// </summary>
        private void backupOnLocalHardDisk(string alias, int level, string backupFile)
        {
            try
            {
                Log.Information($"backupOnLocalHardDisk(string {alias}, int {level}, string {backupFile})");

                // BinDirectory is joined without a separator here, so it must end with a backslash
                // for this path to resolve.
                string nBackupCommandFilename = localDatabaseModel.FirebirdConfiguration.BinDirectory + "nbackup.exe";

                // Produces, for example, " -u <user> -p <password> -b 1 SHOPAUTO
                // "<dir>SHOPAUTO_1.NBK"". Only the output path is quoted.
                string nBackupCommandParameters
                    = " -u " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Username
                    + " -p " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Password
                    + " -b " + level.ToString() + " "
                    + alias + " \"" + backupFile + "\"";

                // The exit code is not checked here; success is judged by whether the output file
                // exists.
                Utils.ProcessWaitForExit(nBackupCommandFilename, nBackupCommandParameters);
                // The password is replaced with *** in the message, because the message is logged
                // and can reach the caller.
                if (!File.Exists(backupFile))
                    throw new Exception($"Error on backupOnLocalHardDisk({alias}) command =>  {nBackupCommandFilename} \"{nBackupCommandParameters.Replace(" -p " + localDatabaseModel.FirebirdConfiguration.GetUser(applicationItem.Prefix, true).Password, " -p ***")}\"");
            }
            catch (Exception ex)
            {
                Log.Error("Error while backupOnLocalHardDisk {alias}: {ex}", alias, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the configuration from the prefix alone.
        /// </summary>
        public HotelBackupConfiguration GetHotelBackupConfiguration(string applicationPrefix, LocalDatabaseModel localDatabaseModel)
        {
            return new HotelBackupConfiguration(applicationPrefix);
        }

        /// <summary>
        /// Rejects blank names, any character invalid in a file name (which includes path
        /// separators), and "." or "..". Names from the hub pass through here before they become
        /// paths.
        /// </summary>
        private static void ValidateFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || fileName == "." || fileName == "..")
                throw new Exception($"Invalid file name: {fileName}");
        }

        /// <summary>
        /// The validated blob id keeps the download inside localBackupDirectory. Every level is
        /// extracted into that same directory, so all NBK files of a chain end up side by side.
        /// </summary>
        private void downloadAndExtractRestoreFile(string localBackupDirectory, RestoreLevelModel restoreLevel)
        {
            ValidateFileName(restoreLevel.BlobId);
            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                var backupZippedFile = localBackupDirectory + "\\" + restoreLevel.BlobId;
                client.DownloadFile(restoreLevel.SasDownloadUri, backupZippedFile);
                PKZip.ExtractAllFilesToDirectory(backupZippedFile, localBackupDirectory);
            }
        }

        /// <summary>
        /// Builds every FDB in the working directory before Firebird is stopped, so a download or
        /// merge failure leaves the installed databases untouched. Errors are logged and rethrown,
        /// and the working directory is then left in place.
        /// </summary>
        public void Restore(int id)
        {
            try
            {
                Log.Information($"Prepare sas uri file {id} from cloud.");

                NotificationHubHelper notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
                var apiResponse = notificationHubHelper.GetRestoreFiles(id);
                if (!apiResponse.Status)
                    throw new Exception(apiResponse.Message);


                // backup file directory
                string localBackupDirectory = localDatabaseModel.WorkingSpaceDirectory + $"\\{applicationItem.Name.ToUpper()}_RESTORE_{apiResponse.Response.Level}_{DateTime.Now.ToString("yyyyMMddHHmmss")}\\";
                if (!Directory.Exists(localBackupDirectory))
                    Directory.CreateDirectory(localBackupDirectory);

                int level = apiResponse.Response.Level;
                // Level n needs the zips for levels 0 through n, in that order. Any level other
                // than 0, 1 or 2 downloads nothing.
                switch (level)
                {
                    case 0:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        break;
                    case 1:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL1);
                        break;
                    case 2:
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL0);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL1);
                        downloadAndExtractRestoreFile(localBackupDirectory, apiResponse.Response.RestoreL2);
                        break;
                    default:
                        break;
                }

                var databaseList = apiResponse.Response.DatabaseList;
                // Every alias is checked before any nbackup runs, so one bad name stops the
                // restore before any file is written.
                foreach (DatabaseInfo database in databaseList)
                    ValidateFileName(database.Alias);

                // Database backup file
                foreach (DatabaseInfo database in databaseList)
                {
                    List<string> databaseFileIn = new List<string>();
                    // Builds quoted NBK paths in ascending level order, which the merge needs. For
                    // example, level 1 and alias X give "<dir>X_0.NBK" and "<dir>X_1.NBK".
                    switch (level)
                    {
                        case 0:
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_0.NBK\"");
                            break;
                        case 1:
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_0.NBK\"");
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_1.NBK\"");
                            break;
                        case 2:
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_0.NBK\"");
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_1.NBK\"");
                            databaseFileIn.Add($"\"{localBackupDirectory}{database.Alias}_2.NBK\"");
                            break;
                        default:
                            break;
                    }

                    // The merged database is written as <alias>.FDB in the working directory,
                    // which is where the copy step below reads it.
                    var fileOut = localBackupDirectory + database.Alias + ".FDB";
                    rebuildFirebirdDatabase(databaseFileIn, fileOut);
                }

                // read on registry the installation directory, before Firebird is stopped, so a
                // failure here leaves it running
                string installationDirectory = GetInstallPath();

                // stop services
                WindowsServiceHelper.Stop("FirebirdGuardianDefaultInstance", 15000);
                System.Threading.Thread.Sleep(8000);

                // Retail replaces only DB\SHOPAUTO.FDB; hotels replace AZIENDE\<alias>.FDB for
                // each alias. Copy failures are logged per file and do not stop the remaining
                // copies, so the service is still restarted.
                if (applicationItem.Prefix == "R")
                {
                    try
                    {
                        File.Copy(localBackupDirectory + $"\\SHOPAUTO.FDB", installationDirectory + $"\\DB\\SHOPAUTO.FDB", true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("File.Copy RETAIL => {ex}", ex);
                    }
                }
                else
                {
                    // Database backup file
                    foreach (DatabaseInfo database in databaseList)
                    {
                        try
                        {
                            File.Copy(localBackupDirectory + $"{database.Alias}.FDB", installationDirectory + $"\\AZIENDE\\{database.Alias}.FDB", true);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("File.Copy HOTEL {alias} => {ex}", database.Alias, ex);
                        }
                    }
                }

                // star services
                WindowsServiceHelper.Start("FirebirdGuardianDefaultInstance", 15000);

                // delete temp download directory
                Directory.Delete(localBackupDirectory, true);
            }
            catch (Exception ex)
            {
                Log.Error("Error while Restore {id} => {ex}", id, ex);
                throw ex;
            }
        }

        /// <summary>
        /// The registry key is looked up by application prefix, and InstallPath is read from
        /// HKEY_LOCAL_MACHINE through RegisterHelper.ReadKey32bit.
        /// </summary>
        private string GetInstallPath()
        {
            string registryKey = Constants.GetRegistryKey()[applicationItem.Prefix];
            return RegisterHelper.ReadKey32bit(Microsoft.Win32.RegistryHive.LocalMachine, registryKey, "InstallPath");
        }

        /// <summary>
        /// Runs nbackup -r to merge an NBK chain into one FDB. A non-zero exit code or any other
        /// error is logged and rethrown, so the restore stops before Firebird is touched.
        /// </summary>
        private void rebuildFirebirdDatabase(List<string> nbkFilename, string fdbFilename)
        {
            try
            {
                Log.Information("RebuildFirebirdDatabase starting " + fdbFilename + ".");

                string nBackupCommandFilename = localDatabaseModel.FirebirdConfiguration.BinDirectory + "\\nbackup.exe";

                // Produces " -r "<fdb>" <nbk0> <nbk1> ...". The NBK paths arrive already quoted
                // and in level order from Restore.
                string nBackupCommandParameters =
                    " -r " +
                    "\"" + fdbFilename + "\" " +
                     string.Join(" ", nbkFilename) +
                    "";

                Log.Information(nBackupCommandFilename + " " + nBackupCommandParameters);

                // Unlike the backup step, success here depends on nbackup's exit code being 0.
                if (Utils.ProcessWaitForExit(nBackupCommandFilename, nBackupCommandParameters) != 0)
                    throw new Exception($"Error on rebuildFirebirdDatabase({fdbFilename}) command => {nBackupCommandFilename} \"{nBackupCommandParameters}\"");
            }
            catch (Exception ex)
            {
                Log.Error("Error while backupOnLocalHardDisk {fdbFilename}: {ex}", fdbFilename, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Forwards the ids to the hub. A failure status is thrown with the hub's message, logged
        /// with the ids and rethrown.
        /// </summary>
        public void DeleteBackups(List<int> backupIds)
        {
            try
            {
                NotificationHubHelper notificationHubHelper = new NotificationHubHelper(localDatabaseModel.ApiKey, applicationItem.LicenseNumber);
                var apiResponse = notificationHubHelper.DeleteBackups(backupIds);
                if (!apiResponse.Status)
                    throw new Exception(apiResponse.Message);
            }
            catch (Exception ex)
            {
                Log.Error("Error while deleting {backupIds} => {ex}", backupIds, ex);
                throw ex;
            }
        }
    }
}
