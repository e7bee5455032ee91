/*
 * Request body naming a license and the ids of the backups to delete.
 */
using System.Collections.Generic;

namespace CloudDataRecoveryService.Models
{
    public class DeleteBackupsRequest
    {
        public string LicenseNumber { get; set; }
        public List<int> Ids { get; set; }

    }
}
