using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace CloudDataRecoveryService.Common
{
    public static class Utils
    {
        /// <summary>
        /// Asks the licence server for the licence's data. A failed call gives Status false with
        /// the error's message instead of throwing.
        /// </summary>
        public static ApiResponseLicense GetLicenseData(string licenseNumber)
        {
            try
            {
                return new NotificationHubHelper(LocalDatabase.Get().ApiKey, licenseNumber).GetLicenseData();
            }
            catch (Exception ex)
            {
                return new ApiResponseLicense() { Status = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// The KB that the licence's backups take in the cloud.
        /// </summary>
        public static async Task<int> CalculateKBUsed(string licenseNumber)
        {
            var notificationHubHelper = new NotificationHubHelper(LocalDatabase.Get().ApiKey, licenseNumber);
            var apiResponse = await Task.Run(() => notificationHubHelper.GetCloudDataRecoveryBackups(null));
            if (!apiResponse.Status)
                throw new Exception(apiResponse.Message);

            return apiResponse.Response.Sum(x => x.KBSize ?? 0);
        }

        /// <summary>
        /// The licence check: throws with the licence server's message when it refuses.
        /// </summary>
        public static ApiResponse ValidateAndGetLicense(string licenseNumber, string vatNumber, int level, bool freeExecution, int cloudStorageUsed)
        {
            var notificationHubHelper = new NotificationHubHelper(LocalDatabase.Get().ApiKey, licenseNumber);
            var apiResponse = notificationHubHelper.ValidateLicense(new ValidateLicenseRequest()
            {
                LicenseNumber = licenseNumber,
                VatNumber = vatNumber,
                Level = level,
                FreeExecution = freeExecution,
                CloudStorageUsed = cloudStorageUsed
            });
            if (!apiResponse.Status)
                throw new Exception(apiResponse.Message);

            return apiResponse;
        }

        /// <summary>
        /// Runs the program, waits for it and gives its exit code.
        /// </summary>
        public static int ProcessWaitForExit(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
