using FirebirdSql.Data.FirebirdClient;
using System.Collections.Generic;
using System.Linq;

namespace CloudDataRecoveryService.Models.Customers
{
    /// <summary>
    /// The content of LocalDb.json.
    /// </summary>
    public class LocalDatabaseModel
    {
        public List<ApplicationItem> Applications { get; set; } = new List<ApplicationItem>();
        public string ApiKey { get; set; }
        public string WorkingSpaceDirectory { get; set; }
        /// <summary>
        /// Base URL of the notification hub; each call's name is appended to it.
        /// </summary>
        public string NotificationHubUrl { get; set; }
        public FirebirdConfiguration FirebirdConfiguration { get; set; }
    }

    public class FirebirdUser
    {
        public string Prefix { get; set; }
        /// <summary>
        /// The admin user of a prefix runs the backups.
        /// </summary>
        public bool Admin { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class FirebirdConfiguration
    {
        /// <summary>
        /// Folder of nbackup.exe, with its trailing separator.
        /// </summary>
        public string BinDirectory { get; set; }
        public string Host { get; set; }
        public int Port { get; set; } = 3050;
        public List<FirebirdUser> Users { get; set; } = new List<FirebirdUser>();

        public FirebirdUser GetUser(string prefix, bool admin)
        {
            return Users.First(x => x.Prefix == prefix && x.Admin == admin);
        }

        public string GetConnectionString(string database, string prefix, bool admin)
        {
            var user = GetUser(prefix, admin);
            return new FbConnectionStringBuilder()
            {
                DataSource = Host,
                Port = Port,
                Database = database,
                UserID = user.Username,
                Password = user.Password,
                Charset = "UTF8"
            }.ToString();
        }
    }
}
