using CloudDataRecoveryService.Models.Customers;
using System.Collections.Generic;

namespace CloudDataRecoveryService.Common
{
    public static class Constants
    {
        /// <summary>
        /// Application prefix to the HKLM key (32-bit view) whose InstallPath value is the
        /// application's install folder.
        /// </summary>
        public static Dictionary<string, string> GetRegistryKey()
        {
            return new Dictionary<string, string>()
            {
                { "R", "SOFTWARE\\CloudDataRecovery\\Retail" },
                { "H", "SOFTWARE\\CloudDataRecovery\\Hotel" }
            };
        }

        /// <summary>
        /// Backup types; entry 0 is the suspended type.
        /// </summary>
        public static List<BackupTypeItem> GetCbxBackupTypeDatasource
        {
            get
            {
                return new List<BackupTypeItem>()
                {
                    new BackupTypeItem() { Value = BackupTypeItem.SUSPENDED, Text = "Sospeso" },
                    new BackupTypeItem() { Value = BackupTypeItem.DAILY, Text = "Giornaliero" },
                    new BackupTypeItem() { Value = BackupTypeItem.WEEKLY, Text = "Settimanale" }
                };
            }
        }
    }
}
