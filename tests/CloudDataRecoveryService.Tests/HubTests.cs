/*
 * Tests the backup, upload, restore, delete and e-mail paths of DatabaseManagerHelper,
 * NotificationHubHelper and the service against the running hub and blob storage that TestSettings
 * points at. xUnit builds a new instance for each test, so each test gets its own TestSettings
 * with a fresh folder, settings file and two random licences, and Dispose removes them again. The
 * upload-based tests first push a small zip through the private upload method by reflection. They
 * then find the resulting backup through the hub's list for the licence.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace CloudDataRecoveryService.Tests
{
    /// <summary>
    /// Runs against the hub stand-in and azurite that test.sh starts.
    /// </summary>
    public class HubTests : IDisposable
    {
        private readonly TestSettings settings = new TestSettings();

        public void Dispose() => settings.Dispose();

        [Fact]
        public async Task ScheduledBackupEndsAtTheRefusedLicence()
        {
            var result = await new DatabaseManagerHelper(settings.HotelLicense).BackupAsync();

            Assert.False(result.Success);
            Assert.Contains("licence", result.ErrorMessage);
            var stored = settings.Stored(settings.HotelLicense);
            // Even a failed run moves the schedule on. The next date is tomorrow at the
            // application's BackupTime of 03:00 local, and the returned date equals the stored
            // one. LastBackupDateTimeUtc stays null because nothing was backed up.
            Assert.Equal(DateTime.Now.Date.AddDays(1) + new TimeSpan(3, 0, 0), stored.NextBackupDateTimeUtc.Value.ToLocalTime());
            Assert.Equal(result.NextBackupDateTimeUtc, stored.NextBackupDateTimeUtc);
            Assert.Null(stored.LastBackupDateTimeUtc);
        }

        [Fact]
        public async Task LevelZeroOnDemandThrowsTheRefusalAndDumpsNothing()
        {
            // The on-demand level 0 path reports the same refusal as a thrown Exception. The
            // working directory, created by TestSettings, must still be empty afterwards, so
            // nothing was written before it stopped.
            var ex = await Assert.ThrowsAsync<Exception>(() => new DatabaseManagerHelper(settings.RetailLicense).BackupLevelZeroAsynch());
            Assert.Contains("licence", ex.Message);
            Assert.Empty(Directory.GetFileSystemEntries(settings.Model.WorkingSpaceDirectory));
        }

        /// <summary>
        /// Writes a zip named blobId with one 5000-character entry, uploads it and returns the
        /// zip's bytes for a later byte comparison. Reading them after the call also needs the
        /// upload to leave the file in place.
        /// </summary>
        private async Task<byte[]> upload(DatabaseManagerHelper helper, string blobId)
        {
            var zip = Path.Combine(settings.Folder, blobId);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("H_CFG_0.NBK").Open()))
                writer.Write(new string('x', 5000));
            var databases = new List<DatabaseInfo>() { new DatabaseInfo() { Alias = "H_CFG" }, new DatabaseInfo() { Alias = "H_ROMA" } };
            // The 3 is what CalculateKBUsed reports afterwards, and the 0 makes the upload the
            // level 0 backup. The database list, H_CFG and H_ROMA, is registered as passed here,
            // although the zip holds only an H_CFG entry.
            await TestSettings.CallPrivate(helper, "uploadDatabaseZippedFileAsync", zip, 3, blobId, 0, databases);
            return File.ReadAllBytes(zip);
        }

        [Fact]
        public async Task UploadedZipIsRegisteredAsLastBackupAndCounted()
        {
            var helper = new DatabaseManagerHelper(settings.HotelLicense);
            var bytes = await upload(helper, settings.HotelLicense + "_0_1.ZIP");

            var last = helper.GetLastBackup();
            Assert.Equal(settings.HotelLicense + "_0_1.ZIP", last.BackupL0.BlobId);
            Assert.Equal(new[] { "H_CFG", "H_ROMA" }, last.BackupL0.DatabaseList.Select(x => x.Alias));
            Assert.Null(last.BackupL1);
            // The licence is new in this test, so its usage is just this one upload's 3.
            Assert.Equal(3, await Utils.CalculateKBUsed(settings.HotelLicense));

            var hub = new NotificationHubHelper(settings.Model.ApiKey, settings.HotelLicense);
            // After one upload a fresh licence has exactly one backup, so Single picks it. The
            // download through its SAS URI must match the uploaded zip byte for byte.
            int id = settings.Backups(settings.HotelLicense).Single().Id;
            using (var client = new WebClient())
                Assert.Equal(bytes, client.DownloadData(hub.GetRestoreFiles(id).Response.RestoreL0.SasDownloadUri));
        }

        [Fact]
        public async Task RestoreThrowsWhenAChainCannotBeRebuilt()
        {
            var helper = new DatabaseManagerHelper(settings.HotelLicense);
            await upload(helper, settings.HotelLicense + "_0_3.ZIP");
            // The only backup is a level 0 zip holding an H_CFG entry, and the restore must throw
            // with that alias in its message.
            var ex = Assert.Throws<Exception>(() => helper.Restore(settings.Backups(settings.HotelLicense).Single().Id));
            Assert.Contains("H_CFG", ex.Message);
        }

        [Fact]
        public async Task DeletedBackupIsGoneAndAnUnknownIdThrows()
        {
            var helper = new DatabaseManagerHelper(settings.HotelLicense);
            await upload(helper, settings.HotelLicense + "_0_2.ZIP");
            int id = settings.Backups(settings.HotelLicense).Single().Id;

            // Once deleted, the backup no longer shows as the last level 0. Deleting the same id a
            // second time must throw with the id in the message.
            helper.DeleteBackups(new List<int>() { id });
            Assert.Null(helper.GetLastBackup().BackupL0);
            var ex = Assert.Throws<Exception>(() => helper.DeleteBackups(new List<int>() { id }));
            Assert.Contains(id.ToString(), ex.Message);
        }

        [Fact]
        public void FailureEmailReachesTheOutboxAndAnAbsentHubThrowsNothing()
        {
            var service = new CloudDataRecoveryService();
            // sendEmail is private, so it is fetched by reflection. Invoke wraps anything it
            // throws in a TargetInvocationException, which would fail the test.
            var sendEmail = typeof(CloudDataRecoveryService).GetMethod("sendEmail", BindingFlags.NonPublic | BindingFlags.Instance);
            // The random licence makes the subject unique, so Single finds this test's line even
            // when the outbox holds earlier mails.
            string subject = "Backup failed " + settings.HotelLicense;
            var recipients = new List<string>() { "customer@example.com", "supplier@example.com" };
            sendEmail.Invoke(service, new object[] { new NotificationHubHelper("k", settings.HotelLicense), subject, "the body", recipients });

            var line = File.ReadAllLines(Path.Combine(TestSettings.HubData, "outbox.txt")).Single(x => x.Contains(subject));
            Assert.Contains("the body", line);
            Assert.Contains("customer@example.com", line);
            Assert.Contains("supplier@example.com", line);

            // The second call runs after a changed hub URL has been saved to the settings file.
            // The test passes only if sendEmail lets no exception out.
            settings.Model.NotificationHubUrl = "http://127.0.0.1:9/";
            settings.Save();
            sendEmail.Invoke(service, new object[] { new NotificationHubHelper("k", settings.HotelLicense), subject, "the body", recipients });
        }
    }
}
