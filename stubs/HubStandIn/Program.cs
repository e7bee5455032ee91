// Stand-in for the vendor's notification hub and licence server, which can't be had here.
// HubStandIn URL DATAFOLDER: answers NotificationHubHelper's calls with the library's Models,
// keeps its records in DATAFOLDER/backups.json, its sent mail in DATAFOLDER/outbox.txt, and the
// blobs in azurite ("UseDevelopmentStorage=true"). The licence calls always refuse.
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HubStandIn
{
    static class Program
    {
        const string LICENSE_REFUSED = "Licence server stand-in: the licence can't be validated here.";
        static string dataFolder;
        static BlobServiceClient blobService = new BlobServiceClient("UseDevelopmentStorage=true");

        static void Main(string[] args)
        {
            dataFolder = args[1];
            Directory.CreateDirectory(dataFolder);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Hub stand-in listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                object answer;
                try
                {
                    answer = Answer(context.Request.Url.Segments.Last(), body);
                }
                catch (Exception ex)
                {
                    answer = new ApiResponse() { Status = false, Message = ex.Message };
                }
                Console.WriteLine($"{context.Request.Url.AbsolutePath} => {JsonConvert.SerializeObject(answer)}");
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static T Read<T>(string body) => JsonConvert.DeserializeObject<T>(body);

        static object Answer(string call, string body)
        {
            switch (call)
            {
                case "GetUploadSasUri":
                    var container = Container(Read<UploadSasUriRequest>(body).LicenseNumber);
                    container.CreateIfNotExists();
                    var uri = container.GenerateSasUri(BlobContainerSasPermissions.Create | BlobContainerSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1));
                    return new ApiResponse() { Status = true, Response = uri.ToString() };
                case "FileUploadedSuccessfully":
                    return FileUploaded(Read<FileUploadedSuccessfullyRequest>(body));
                case "GetLastBackup":
                    return LastBackup(Read<LastBackupRequest>(body).LicenseNumber);
                case "GetRestoreFiles":
                    return RestoreFiles(Read<GetRestoreFilesRequest>(body));
                case "DeleteBackups":
                    return DeleteBackups(Read<DeleteBackupsRequest>(body));
                case "GetCloudDataRecoveryBackups":
                    var list = Read<GetCloudDataRecoveryBackupsRequest>(body);
                    return new ApiResponseCloudDataRecoveryBackups() { Status = true, Response = Backups(list.LicenseNumber).Where(x => list.Year == null || x.CreationDateTime.Year == list.Year).ToList() };
                case "SendListMessages":
                    return SendListMessages(Read<List<SendListMessagesRequest>>(body));
                case "GetLicenseData":
                    // Both licence calls answer Status false with a fixed message in this stub,
                    // whereas the licence server can accept a licence. Against this stub,
                    // Utils.GetLicenseData therefore always reports failure and
                    // Utils.ValidateAndGetLicense always throws.
                    return new ApiResponseLicense() { Status = false, Message = LICENSE_REFUSED };
                case "ValidateLicense":
                    return new ApiResponse() { Status = false, Message = LICENSE_REFUSED };
                default:
                    return new ApiResponse() { Status = false, Message = "Unknown call " + call };
            }
        }

        static BlobContainerClient Container(string licenseNumber)
        {
            return blobService.GetBlobContainerClient("backup-" + Regex.Replace(licenseNumber.ToLowerInvariant(), "[^a-z0-9]", "-"));
        }

        static string RecordsFile => Path.Combine(dataFolder, "backups.json");

        static List<CloudDataRecoveryBackupItem> AllRecords()
        {
            return File.Exists(RecordsFile) ? Read<List<CloudDataRecoveryBackupItem>>(File.ReadAllText(RecordsFile)) : new List<CloudDataRecoveryBackupItem>();
        }

        static void Save(List<CloudDataRecoveryBackupItem> records) => File.WriteAllText(RecordsFile, JsonConvert.SerializeObject(records, Formatting.Indented));

        static List<CloudDataRecoveryBackupItem> Backups(string licenseNumber)
        {
            return AllRecords().Where(x => x.LicenseNumber == licenseNumber && !x.Deleted).ToList();
        }

        static ApiResponse FileUploaded(FileUploadedSuccessfullyRequest request)
        {
            if (!Container(request.LicenseNumber).GetBlobClient(request.BlobId).Exists())
                return new ApiResponse() { Status = false, Message = $"Blob {request.BlobId} was not uploaded." };

            var records = AllRecords();
            records.Add(new CloudDataRecoveryBackupItem()
            {
                Id = records.Count == 0 ? 1 : records.Max(x => x.Id) + 1,
                CreationDateTime = DateTime.UtcNow,
                LicenseNumber = request.LicenseNumber,
                AppName = request.AppName,
                KBSize = request.KBSize,
                Level = request.Level,
                FileName = request.BlobId,
                DatabaseList = request.DatabaseList,
                BackupType = request.BackupType
            });
            Save(records);
            return new ApiResponse() { Status = true };
        }

        /// <summary>
        /// The newest backup of the level made after the given time, or null.
        /// </summary>
        static CloudDataRecoveryBackupItem Newest(List<CloudDataRecoveryBackupItem> backups, int level, DateTime after)
        {
            return backups.Where(x => x.Level == level && x.CreationDateTime > after).OrderByDescending(x => x.CreationDateTime).FirstOrDefault();
        }

        static BackupLevelModel LevelModel(CloudDataRecoveryBackupItem item)
        {
            return item == null ? null : new BackupLevelModel() { Level = item.Level, BlobId = item.FileName, CreationDateTime = item.CreationDateTime, DatabaseList = item.DatabaseList };
        }

        static ApiResponseLastBackup LastBackup(string licenseNumber)
        {
            var backups = Backups(licenseNumber);
            var l0 = Newest(backups, 0, DateTime.MinValue);
            var l1 = Newest(backups, 1, l0?.CreationDateTime ?? DateTime.MinValue);
            var l2 = Newest(backups, 2, (l1 ?? l0)?.CreationDateTime ?? DateTime.MinValue);
            return new ApiResponseLastBackup()
            {
                Status = true,
                Response = new LastBackup()
                {
                    BackupL0 = LevelModel(l0),
                    BackupL1 = LevelModel(l1),
                    BackupL2 = LevelModel(l2),
                    LastBackupWithoutLevel = backups.Count == 0 ? (DateTime?)null : backups.Max(x => x.CreationDateTime)
                }
            };
        }

        static RestoreLevelModel RestoreLevel(CloudDataRecoveryBackupItem item)
        {
            var blob = Container(item.LicenseNumber).GetBlobClient(item.FileName);
            var sasUri = blob.GenerateSasUri(BlobSasPermissions.Read, DateTimeOffset.UtcNow.AddHours(1));
            return new RestoreLevelModel() { Level = item.Level, BlobId = item.FileName, SasDownloadUri = sasUri.ToString(), CreationDateTime = item.CreationDateTime };
        }

        static ApiResponseRestore RestoreFiles(GetRestoreFilesRequest request)
        {
            var backups = Backups(request.LicenseNumber);
            var backup = backups.FirstOrDefault(x => x.Id == request.Id);
            if (backup == null)
                return new ApiResponseRestore() { Status = false, Message = $"Backup {request.Id} not found." };

            var response = new RestoreResponse() { Level = backup.Level, DatabaseList = backup.DatabaseList };
            var chain = backup;
            for (int level = backup.Level; level >= 0 && chain != null; level--)
            {
                if (level < backup.Level)
                    chain = backups.Where(x => x.Level == level && x.CreationDateTime < chain.CreationDateTime).OrderByDescending(x => x.CreationDateTime).FirstOrDefault();
                if (chain == null)
                    return new ApiResponseRestore() { Status = false, Message = $"Level {level} of backup {request.Id} not found." };
                var restoreLevel = RestoreLevel(chain);
                if (level == 0) response.RestoreL0 = restoreLevel;
                if (level == 1) response.RestoreL1 = restoreLevel;
                if (level == 2) response.RestoreL2 = restoreLevel;
            }
            return new ApiResponseRestore() { Status = true, Response = response };
        }

        static ApiResponse DeleteBackups(DeleteBackupsRequest request)
        {
            var records = AllRecords();
            var toDelete = records.Where(x => x.LicenseNumber == request.LicenseNumber && !x.Deleted && request.Ids.Contains(x.Id)).ToList();
            if (toDelete.Count != request.Ids.Count)
                return new ApiResponse() { Status = false, Message = "Backups not found: " + string.Join(", ", request.Ids.Except(toDelete.Select(x => x.Id))) };

            foreach (var item in toDelete)
            {
                item.Deleted = true;
                Container(item.LicenseNumber).GetBlobClient(item.FileName).DeleteIfExists();
            }
            Save(records);
            return new ApiResponse() { Status = true };
        }

        static ApiResponseSendListMessages SendListMessages(List<SendListMessagesRequest> messages)
        {
            var response = new SendListMessagesResponse() { failExceptions = new List<object>() };
            foreach (var message in messages)
            {
                if (message.Receivers == null || message.Receivers.Count(x => !string.IsNullOrWhiteSpace(x)) == 0)
                {
                    response.failCount++;
                    response.failExceptions.Add("A message needs receivers.");
                    continue;
                }
                File.AppendAllText(Path.Combine(dataFolder, "outbox.txt"), JsonConvert.SerializeObject(message) + Environment.NewLine);
                response.successCount++;
            }
            return new ApiResponseSendListMessages() { Status = response.failCount == 0, Message = string.Join("; ", response.failExceptions), Response = response };
        }
    }
}
