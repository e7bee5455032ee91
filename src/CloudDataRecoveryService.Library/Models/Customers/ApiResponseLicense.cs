/*
 * Shape of the GetLicenseData reply. Response holds the licence number and the customer and
 * supplier contacts, each reduced to an e-mail address.
 */
namespace CloudDataRecoveryService.Models.Customers
{
    public class ApiResponseLicense : ApiResponse
    {
        public LicenseResponse Response { get; set; }
    }

    public class LicenseResponse
    {
        public string LicenseNumber { get; set; }
        public LicenseContact Customer { get; set; }
        public LicenseContact Supplier { get; set; }
    }

    public class LicenseContact
    {
        public string Email { get; set; }
    }
}
