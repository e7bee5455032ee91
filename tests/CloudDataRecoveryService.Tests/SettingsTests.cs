/*
 * Unit tests for LocalDatabase, ApplicationItem scheduling, LastBackup.GetLevel and the error
 * flag, each test using its own temporary settings file. LocalDatabase.LocalDatabaseFilename is
 * static and every test class re-points it. The assembly-wide attribute turns off parallel runs,
 * so no test swaps the settings file, the flag file or the outbox under another.
 */
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudDataRecoveryService.Tests
{
    public class SettingsTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        public SettingsTests()
        {
            // GetTempFileName creates an empty file; deleting it lets the first LocalDatabase call
            // start with no file at all.
            File.Delete(file);
            LocalDatabase.LocalDatabaseFilename = file;
        }

        public void Dispose() => File.Delete(file);

        /// <summary>
        /// Builds a Wednesday 02:30 application with prefix H. In the scheduling test, backupType 1
        /// behaves as daily and 2 as weekly.
        /// </summary>
        private static ApplicationItem App(string license, int backupType, string name = "Hotel")
        {
            return new ApplicationItem()
            {
                LicenseNumber = license,
                Name = name,
                Prefix = "H",
                BackupType = new BackupTypeItem() { Value = backupType, Text = "x" },
                BackupDayOfWeek = DayOfWeek.Wednesday,
                BackupTime = new TimeSpan(2, 30, 0)
            };
        }

        [Fact]
        public void InsertOrUpdateKeepsFieldsThatAreNotCopiedDeleteRemovesAndAPartlyWrittenFileIsKept()
        {
            LocalDatabase.InsertOrUpdateApplicationItem(App("L1", 1));
            var update = App("L1", 2, "Renamed");
            update.Prefix = "R";
            // The update overwrites Name and BackupType but not Prefix. It also replaces the entry
            // with the same licence instead of adding a second one.
            LocalDatabase.InsertOrUpdateApplicationItem(update);

            var stored = Assert.Single(LocalDatabase.Get().Applications);
            Assert.Equal("Renamed", stored.Name);
            Assert.Equal(2, stored.BackupType.Value);
            Assert.Equal("H", stored.Prefix);
            Assert.Throws<Exception>(() => LocalDatabase.InsertOrUpdateApplicationItem(App("", 1)));

            LocalDatabase.InsertOrUpdateApplicationItem(App("L2", 1));
            LocalDatabase.Delete("L1");
            Assert.Equal("L2", Assert.Single(LocalDatabase.Get().Applications).LicenseNumber);

            // Cutting the saved JSON to its first 40 characters makes the next insert throw. The
            // file must then be left exactly as it was, not rewritten.
            string partlyWritten = File.ReadAllText(file).Substring(0, 40);
            File.WriteAllText(file, partlyWritten);
            Assert.ThrowsAny<Exception>(() => LocalDatabase.InsertOrUpdateApplicationItem(App("L3", 1)));
            Assert.Equal(partlyWritten, File.ReadAllText(file));
        }

        [Fact]
        public void SuspendBackupSetsTypeZero()
        {
            LocalDatabase.InsertOrUpdateApplicationItem(App("L1", 1));
            LocalDatabase.SuspendBackup("L1");
            // Suspending keeps the entry and only sets its backup type to 0.
            Assert.Equal(0, LocalDatabase.Get().Applications[0].BackupType.Value);
        }

        [Fact]
        public void SchedulateNextBackupDateMovesOnADayAndSetsLastOnlyWithoutError()
        {
            LocalDatabase.InsertOrUpdateApplicationItem(App("L1", 1));
            // With true, the next date moves to tomorrow at BackupTime and LastBackupDateTimeUtc
            // stays null. The default argument also stamps it with the current UTC time.
            var next = LocalDatabase.SchedulateNextBackupDate("L1", true);
            var stored = LocalDatabase.Get().Applications[0];
            Assert.Equal(DateTime.Now.Date.AddDays(1) + new TimeSpan(2, 30, 0), next.ToLocalTime());
            Assert.Equal(next, stored.NextBackupDateTimeUtc);
            Assert.Null(stored.LastBackupDateTimeUtc);

            LocalDatabase.SchedulateNextBackupDate("L1");
            Assert.True((DateTime.UtcNow - LocalDatabase.Get().Applications[0].LastBackupDateTimeUtc.Value).TotalMinutes < 1);
        }

        [Fact]
        public void NextSlotIsThatDayWhenDailyAndTheNextBackupDayWhenWeekly()
        {
            // The start is Friday 23:00 local, after the 02:30 slot. Daily still gives that Friday
            // at 02:30 as a UTC value, and weekly gives the next Wednesday at 02:30, five days on.
            var friday = new DateTime(2026, 12, 11, 23, 0, 0, DateTimeKind.Local);
            var daily = App("L1", 1);
            daily.SchedulateNextBackupDateTimeUtc(friday);
            Assert.Equal(new DateTime(2026, 12, 11, 2, 30, 0), daily.NextBackupDateTimeUtc.Value.ToLocalTime());
            Assert.Equal(DateTimeKind.Utc, daily.NextBackupDateTimeUtc.Value.Kind);

            var weekly = App("L1", 2);
            weekly.SchedulateNextBackupDateTimeUtc(friday);
            Assert.Equal(new DateTime(2026, 12, 16, 2, 30, 0), weekly.NextBackupDateTimeUtc.Value.ToLocalTime());
            // From Wednesday 08:00, already past 02:30, the weekly slot stays on that same
            // Wednesday. So the date alone, not the time of day, picks the slot.
            weekly.SchedulateNextBackupDateTimeUtc(new DateTime(2026, 12, 16, 8, 0, 0));
            Assert.Equal(new DateTime(2026, 12, 16, 2, 30, 0), weekly.NextBackupDateTimeUtc.Value.ToLocalTime());
        }

        /// <summary>
        /// Builds a level created daysOld days ago that lists the given number of databases as A0,
        /// A1 and so on.
        /// </summary>
        private static BackupLevelModel Level(double daysOld, int databases)
        {
            var list = new List<DatabaseInfo>();
            for (int i = 0; i < databases; i++)
                list.Add(new DatabaseInfo() { Alias = "A" + i });
            return new BackupLevelModel() { CreationDateTime = DateTime.UtcNow.AddDays(-daysOld), DatabaseList = list };
        }

        [Fact]
        public void GetLevelBranches()
        {
            var now = DateTime.UtcNow;
            // GetLevel returns null without a date and 0 when there are no backups. A level 0 that
            // is 168 days old gives 0 again, while one that is 100 days old allows level 1.
            Assert.Null(new LastBackup().GetLevel("L", null, 1));
            Assert.Equal(0, new LastBackup().GetLevel("L", now, 1));
            Assert.Equal(0, new LastBackup() { BackupL0 = Level(168, 1) }.GetLevel("L", now, 1));
            Assert.Equal(1, new LastBackup() { BackupL0 = Level(100, 1) }.GetLevel("L", now, 1));
            // A level 1 whose database count differs from its level 0 gives 0. A 30-day-old level
            // 1 gives another 1, and a 1-day-old one gives 2.
            Assert.Equal(0, new LastBackup() { BackupL0 = Level(100, 1), BackupL1 = Level(1, 2) }.GetLevel("L", now, 1));
            Assert.Equal(1, new LastBackup() { BackupL0 = Level(100, 1), BackupL1 = Level(30, 1) }.GetLevel("L", now, 1));
            Assert.Equal(2, new LastBackup() { BackupL0 = Level(100, 1), BackupL1 = Level(1, 1) }.GetLevel("L", now, 1));
            // With three databases, a level 2 listing only two gives 0, and a complete one gives
            // 2.
            Assert.Equal(0, new LastBackup() { BackupL0 = Level(100, 3), BackupL1 = Level(1, 3), BackupL2 = Level(0, 2) }.GetLevel("L", now, 3));
            Assert.Equal(2, new LastBackup() { BackupL0 = Level(100, 3), BackupL1 = Level(1, 3), BackupL2 = Level(0, 3) }.GetLevel("L", now, 3));
        }

        [Fact]
        public void LastErrorFlagIsWrittenFoundAndCleared()
        {
            string error = Guid.NewGuid().ToString();
            // The flag sits beside the program named on the command line, with quotes removed, and
            // holds the error text. A fresh Guid proves the content came from this call.
            string flag = Path.Combine(Path.GetDirectoryName(Environment.CommandLine.Replace("\"", "")), "FLAG_FILE_BACKUP_LAST_ERROR");
            LastServiceBackupErrorHelper.GenerateLastError(error);
            Assert.True(LastServiceBackupErrorHelper.ExistsLastError());
            Assert.Equal(error, File.ReadAllText(flag));
            LastServiceBackupErrorHelper.ClearLastError();
            Assert.False(LastServiceBackupErrorHelper.ExistsLastError());
        }
    }
}
