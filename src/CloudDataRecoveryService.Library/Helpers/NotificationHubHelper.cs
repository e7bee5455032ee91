/*
 * Wraps the hub's web calls for one licence. The constructor captures the API key, the licence
 * number and the hub's base URL read from LocalDatabase.Get(). Each public call builds its request
 * model, usually stamped with that licence number, and passes it to post. post sends the model as
 * JSON and deserialises the reply into the call's response type. FileUploadedSuccessfully and
 * ValidateLicense send a request the caller built as it is, so their licence number is whatever
 * the caller set, not the one held here.
 */
using CloudDataRecoveryService.Models;
using CloudDataRecoveryService.Models.Customers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace CloudDataRecoveryService.Helpers
{
    /// <summary>
    /// Client of the vendor's web API: each call posts its request model as JSON to
    /// NotificationHubUrl plus the call's name, with the API key in the ApiKey header.
    /// </summary>
    public class NotificationHubHelper
    {
        private readonly string apiKey;
        private readonly string licenseNumber;
        private readonly string notificationHubUrl;

        public NotificationHubHelper(string apiKey, string licenseNumber)
        {
            this.apiKey = apiKey;
            this.licenseNumber = licenseNumber;
            // The URL is read once, at construction, so a later change to the local database does
            // not reach an instance that already exists.
            notificationHubUrl = LocalDatabase.Get().NotificationHubUrl;
        }

        /// <summary>
        /// Each call opens its own WebClient, so instances share no connection state. Trailing
        /// slashes are trimmed from the base URL, so "base/" and "base" both give
        /// "base/GetLastBackup". A transport error or a non-success status makes UploadString throw
        /// WebException. Nothing here catches that, which is why callers such as
        /// Utils.GetLicenseData wrap the call themselves. A reply body of JSON null deserialises to
        /// null, not to a response with Status false.
        /// </summary>
        private T post<T>(string call, object request)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers["ApiKey"] = apiKey;
                string json = client.UploadString(notificationHubUrl.TrimEnd('/') + "/" + call, JsonConvert.SerializeObject(request));
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        public ApiResponseLastBackup GetLastBackup()
        {
            return post<ApiResponseLastBackup>("GetLastBackup", new LastBackupRequest() { LicenseNumber = licenseNumber });
        }

        /// <summary>
        /// Response is a container SAS URI that allows writing the new blob.
        /// </summary>
        public ApiResponse GetUploadSasUri()
        {
            return post<ApiResponse>("GetUploadSasUri", new UploadSasUriRequest() { LicenseNumber = licenseNumber });
        }

        public ApiResponse FileUploadedSuccessfully(FileUploadedSuccessfullyRequest request)
        {
            return post<ApiResponse>("FileUploadedSuccessfully", request);
        }

        public ApiResponseRestore GetRestoreFiles(int id)
        {
            return post<ApiResponseRestore>("GetRestoreFiles", new GetRestoreFilesRequest() { Id = id, LicenseNumber = licenseNumber });
        }

        public ApiResponse DeleteBackups(List<int> ids)
        {
            return post<ApiResponse>("DeleteBackups", new DeleteBackupsRequest() { Ids = ids, LicenseNumber = licenseNumber });
        }

        /// <summary>
        /// A null year lists the backups of every year.
        /// </summary>
        public ApiResponseCloudDataRecoveryBackups GetCloudDataRecoveryBackups(int? year)
        {
            return post<ApiResponseCloudDataRecoveryBackups>("GetCloudDataRecoveryBackups", new GetCloudDataRecoveryBackupsRequest() { Year = year, LicenseNumber = licenseNumber });
        }

        /// <summary>
        /// The hub call takes a list of messages, so the single message is wrapped in a one-item
        /// list. The sender name is fixed, and the recipients list is passed through as given.
        /// </summary>
        public ApiResponseSendListMessages SendListMessages(string subject, string body, List<string> recipients)
        {
            return post<ApiResponseSendListMessages>("SendListMessages", new List<SendListMessagesRequest>()
            {
                new SendListMessagesRequest() { Sender = "CloudDataRecoveryService", Receivers = recipients, Subject = subject, Content = body }
            });
        }

        public ApiResponseLicense GetLicenseData()
        {
            return post<ApiResponseLicense>("GetLicenseData", new LicenseDataRequest() { LicenseNumber = licenseNumber });
        }

        public ApiResponse ValidateLicense(ValidateLicenseRequest request)
        {
            return post<ApiResponse>("ValidateLicense", request);
        }
    }
}
