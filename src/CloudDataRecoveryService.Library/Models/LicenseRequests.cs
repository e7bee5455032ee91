/*
 * Request bodies for the GetLicenseData and ValidateLicense calls, serialised as JSON by
 * NotificationHubHelper. Utils.ValidateAndGetLicense fills every ValidateLicenseRequest field.
 */
namespace CloudDataRecoveryService.Models
{
    public class LicenseDataRequest
    {
        public string LicenseNumber { get; set; }
    }

    public class ValidateLicenseRequest
    {
        public string LicenseNumber { get; set; }
        public string VatNumber { get; set; }
        public int Level { get; set; }
        public bool FreeExecution { get; set; }
        public int CloudStorageUsed { get; set; }
    }
}
