using System;

namespace CloudDataRecoveryService.Models.Customers
{
    /// <summary>
    /// An item of Constants.GetCbxBackupTypeDatasource.
    /// </summary>
    public class BackupTypeItem
    {
        public const int SUSPENDED = 0;
        public const int DAILY = 1;
        public const int WEEKLY = 2;

        public int Value { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// One licensed application whose databases are backed up; "R" is the retail prefix, any
    /// other prefix a hotel application.
    /// </summary>
    public class ApplicationItem
    {
        public string LicenseNumber { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string VatNumber { get; set; }
        public BackupTypeItem BackupType { get; set; }
        public DayOfWeek BackupDayOfWeek { get; set; }
        public TimeSpan BackupTime { get; set; }
        public DateTime? NextBackupDateTimeUtc { get; set; }
        public DateTime? LastBackupDateTimeUtc { get; set; }

        /// <summary>
        /// Sets the next backup to the first slot of the backup type on or after fromLocal's date,
        /// at BackupTime local time: that day for a daily backup, the first BackupDayOfWeek for a
        /// weekly one.
        /// </summary>
        public void SchedulateNextBackupDateTimeUtc(DateTime fromLocal)
        {
            var day = fromLocal.Date;
            if (BackupType.Value == BackupTypeItem.WEEKLY)
                day = day.AddDays(((int)BackupDayOfWeek - (int)day.DayOfWeek + 7) % 7);

            NextBackupDateTimeUtc = DateTime.SpecifyKind(day + BackupTime, DateTimeKind.Local).ToUniversalTime();
        }
    }
}
