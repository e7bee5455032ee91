/*
 * Builds one throwaway settings set per test. It holds a unique temp folder with a working
 * directory, a LocalDb.json and two daily applications under random licences. Helpers reread
 * stored applications, list a licence's backups from the hub and call private methods. Save must
 * run after any change to Model, and it also re-points the static settings filename at this
 * folder. Dispose removes the whole folder.
 */
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace CloudDataRecoveryService.Tests
{
    /// <summary>
    /// A LocalDb.json of the test's own in a new temporary folder, pointing at the hub stand-in
    /// and the Firebird server that test.sh starts.
    /// </summary>
    public class TestSettings : IDisposable
    {
        /// <summary>
        /// The hub address and data folder come from the environment. Only the URL has a local
        /// default, so HubData is null when HUB_DATA is unset.
        /// </summary>
        public static readonly string HubUrl = Environment.GetEnvironmentVariable("HUB_URL") ?? "http://127.0.0.1:5080/";
        public static readonly string HubData = Environment.GetEnvironmentVariable("HUB_DATA");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cdrs-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Random licences keep each test's backups, usage counts and outbox lines apart on the
        /// shared hub.
        /// </summary>
        public readonly string HotelLicense = "H-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string RetailLicense = "R-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public LocalDatabaseModel Model;

        public TestSettings()
        {
            Directory.CreateDirectory(Folder);
            Model = new LocalDatabaseModel()
            {
                ApiKey = "test-api-key",
                WorkingSpaceDirectory = Path.Combine(Folder, "work"),
                NotificationHubUrl = HubUrl,
                FirebirdConfiguration = new FirebirdConfiguration()
                {
                    BinDirectory = Environment.GetEnvironmentVariable("FB_BIN") + "/",
                    Host = "127.0.0.1",
                    Users = new List<FirebirdUser>()
                }
            };
            // Adds four users, an admin and a non-admin for each prefix, all logging in as SYSDBA
            // with the password from FB_PASSWORD.
            foreach (var prefix in new[] { "H", "R" })
                foreach (var admin in new[] { true, false })
                    Model.FirebirdConfiguration.Users.Add(new FirebirdUser() { Prefix = prefix, Admin = admin, Username = "SYSDBA", Password = Environment.GetEnvironmentVariable("FB_PASSWORD") });
            // Both applications are overdue, hotel by two minutes and retail by one, so hotel is
            // picked first.
            Model.Applications.Add(App(HotelLicense, "Hotel", "H", -2));
            Model.Applications.Add(App(RetailLicense, "Shop", "R", -1));
            // The working directory must exist for tests that list its contents.
            Directory.CreateDirectory(Model.WorkingSpaceDirectory);
            Save();
        }

        public static ApplicationItem App(string license, string name, string prefix, int nextInMinutes)
        {
            return new ApplicationItem()
            {
                LicenseNumber = license,
                Name = name,
                Prefix = prefix,
                VatNumber = "01234567890",
                BackupType = new BackupTypeItem() { Value = BackupTypeItem.DAILY, Text = "Giornaliero" },
                BackupTime = new TimeSpan(3, 0, 0),
                NextBackupDateTimeUtc = DateTime.UtcNow.AddMinutes(nextInMinutes)
            };
        }

        public void Save()
        {
            // Setting the filename first makes the write land in this folder even after another
            // test moved the static name.
            LocalDatabase.LocalDatabaseFilename = Path.Combine(Folder, "LocalDb.json");
            LocalDatabase.Set(Model);
        }

        /// <summary>
        /// Rereads the file on each call, so it sees what the code under test saved; Find returns
        /// null when no application has the licence.
        /// </summary>
        public ApplicationItem Stored(string license) => LocalDatabase.Get().Applications.Find(x => x.LicenseNumber == license);

        /// <summary>
        /// The licence's backups that the hub lists, oldest first.
        /// </summary>
        public List<CloudDataRecoveryBackupItem> Backups(string license)
        {
            return new NotificationHubHelper(Model.ApiKey, license).GetCloudDataRecoveryBackups(null).Response.OrderBy(x => x.Id).ToList();
        }

        public static Task CallPrivate(object target, string name, params object[] args)
        {
            // Only non-public instance methods are found. A void method returns null from Invoke,
            // which casts to a null Task, so callers of void methods ignore the result.
            return (Task)target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// The recursive delete also removes the settings file and the working directory.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }
}
