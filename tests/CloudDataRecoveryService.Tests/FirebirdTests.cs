/*
 * Integration tests that run DatabaseManagerHelper's hotel and retail backups, restore and
 * connection check against a live Firebird server. They then inspect the backups the hub recorded
 * and the zip blobs it serves for download. xUnit builds a new instance for each test, so each
 * test gets its own TestSettings, which supplies licences, the local database model and a scratch
 * folder, and disposes it afterwards. The private backup methods are reached through
 * TestSettings.CallPrivate. Table edits go through execute as SYSDBA.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace CloudDataRecoveryService.Tests
{
    /// <summary>
    /// Runs against the Firebird server and databases of setup-firebird.sh, the hub stand-in and
    /// azurite, entering behind the licence check.
    /// </summary>
    public class FirebirdTests : IDisposable
    {
        private readonly TestSettings settings = new TestSettings();
        /// <summary>
        /// DatabaseList aliases are compared as ordered sequences, so this order matters.
        /// zipEntries sorts entry names, and "H_CFG" &lt; "H_CITTA~BELLA" &lt; "H_ROMA" keeps the
        /// same order with the "_0.NBK" or "_1.NBK" suffix added.
        /// </summary>
        private static readonly string[] hotelAliases = { "H_CFG", "H_CITTA~BELLA", "H_ROMA" };

        public void Dispose() => settings.Dispose();

        private string connectionString(string database, string user = "SYSDBA", string password = null)
        {
            // Pooling is off so that disposing a connection really detaches it. A pooled
            // attachment would stay on the server and could disturb the restore and the
            // free-connection check that follow.
            return new FbConnectionStringBuilder() { DataSource = "127.0.0.1", Database = database, UserID = user, Password = password ?? Environment.GetEnvironmentVariable("FB_PASSWORD"), Pooling = false }.ToString();
        }

        private object execute(string database, string sql, params object[] values)
        {
            using (var connection = new FbConnection(connectionString(database)))
            using (var command = new FbCommand(sql, connection))
            {
                connection.Open();
                // Arguments bind in order to @p0, @p1 and so on, which the SQL texts must use.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Downloads the level's blob through its read SAS URI and returns the entry names sorted,
        /// so the assertions do not depend on the order inside the zip.
        /// </summary>
        private static string[] zipEntries(RestoreLevelModel level)
        {
            using (var client = new WebClient())
            using (var archive = new ZipArchive(new MemoryStream(client.DownloadData(level.SasDownloadUri))))
                return archive.Entries.Select(x => x.Name).OrderBy(x => x).ToArray();
        }

        [Fact]
        public async Task HotelBackupLevelsZeroAndOneThenRestore()
        {
            var helper = new DatabaseManagerHelper(settings.HotelLicense);
            // Level 0 comes first, then a level 1 after the edit. The level-1 file therefore
            // carries the changed row, and restoring the level-1 backup needs both files.
            await TestSettings.CallPrivate(helper, "BackupHotelAsynch", 0);
            // A random marker proves the value read back after the restore comes from this run,
            // not from an earlier one.
            string marker = "changed " + Guid.NewGuid().ToString("N").Substring(0, 8);
            execute("H_ROMA", "UPDATE CAMERE SET NOTE = @p0 WHERE ID = 1", marker);
            await TestSettings.CallPrivate(helper, "BackupHotelAsynch", 1);

            var list = settings.Backups(settings.HotelLicense);
            Assert.Equal(new[] { 0, 1 }, list.Select(x => x.Level));
            Assert.All(list, x => Assert.Equal(hotelAliases, x.DatabaseList.Select(d => d.Alias)));
            // A finished backup must leave nothing in the working space.
            Assert.Empty(Directory.GetFileSystemEntries(settings.Model.WorkingSpaceDirectory));
            // list[1] is the level-1 backup. For it the hub returns its own file plus the newest
            // level-0 file created before it.
            var restoreFiles = new NotificationHubHelper(settings.Model.ApiKey, settings.HotelLicense).GetRestoreFiles(list[1].Id).Response;
            Assert.Equal(hotelAliases.Select(x => x + "_0.NBK"), zipEntries(restoreFiles.RestoreL0));
            Assert.Equal(hotelAliases.Select(x => x + "_1.NBK"), zipEntries(restoreFiles.RestoreL1));

            // Restore finds the hotel install folder through the InstallPath value of the "H"
            // registry key. The test therefore creates that key pointing at a scratch folder that
            // holds an AZIENDE subfolder.
            string installPath = Path.Combine(settings.Folder, "install");
            Directory.CreateDirectory(Path.Combine(installPath, "AZIENDE"));
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Constants.GetRegistryKey()["H"]))
                key.SetValue("InstallPath", installPath);
            helper.Restore(list[1].Id);

            Assert.Empty(Directory.GetFileSystemEntries(settings.Model.WorkingSpaceDirectory));
            string restored = Path.Combine(installPath, "AZIENDE", "H_ROMA.FDB");
            Assert.All(hotelAliases, x => Assert.True(File.Exists(Path.Combine(installPath, "AZIENDE", x + ".FDB"))));
            // The restored files are handed to the firebird account so the server can open the
            // database for the final query.
            Process.Start("chown", "-R firebird " + installPath).WaitForExit();
            Assert.Equal(marker, execute(restored, "SELECT NOTE FROM CAMERE WHERE ID = 1"));
        }

        [Fact]
        public async Task RetailBackupDumpsShopautoAndAFailedDumpUploadsNothing()
        {
            string binDirectory = settings.Model.FirebirdConfiguration.BinDirectory;
            // A BinDirectory without nbackup makes the dump fail. The test checks that no backup
            // was recorded, then saves the real path back before the run that must succeed.
            settings.Model.FirebirdConfiguration.BinDirectory = Path.Combine(settings.Folder, "missing") + "/";
            settings.Save();
            await Assert.ThrowsAnyAsync<Exception>(() => TestSettings.CallPrivate(new DatabaseManagerHelper(settings.RetailLicense), "BackupRetailAsync", 0));
            Assert.Empty(settings.Backups(settings.RetailLicense));
            settings.Model.FirebirdConfiguration.BinDirectory = binDirectory;
            settings.Save();

            await TestSettings.CallPrivate(new DatabaseManagerHelper(settings.RetailLicense), "BackupRetailAsync", 0);

            var backup = Assert.Single(settings.Backups(settings.RetailLicense));
            Assert.Equal("SHOPAUTO", Assert.Single(backup.DatabaseList).Alias);
            var restoreFiles = new NotificationHubHelper(settings.Model.ApiKey, settings.RetailLicense).GetRestoreFiles(backup.Id).Response;
            Assert.Equal(new[] { "SHOPAUTO_0.NBK" }, zipEntries(restoreFiles.RestoreL0));
        }

        [Fact]
        public void FreeConnectionIsFalseWhileAnotherUserIsAttached()
        {
            var helper = new DatabaseManagerHelper(settings.HotelLicense);
            Assert.True(helper.IsFBFreeConnection().Success);

            // CREATE OR ALTER lets the test run again when the user already exists. Keeping a
            // second user's connection open on H_CFG must turn IsFBFreeConnection's Success to
            // false.
            execute("H_CFG", "CREATE OR ALTER USER CDRS_OTHER PASSWORD 'other'");
            using (var other = new FbConnection(connectionString("H_CFG", "CDRS_OTHER", "other")))
            {
                other.Open();
                Assert.False(helper.IsFBFreeConnection().Success);
            }
        }
    }
}
