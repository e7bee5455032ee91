// Stand-in for the maker's cloud storage library, which is not to be had: the upload the service
// makes, done with Azure.Storage.Blobs.
using Azure.Storage.Blobs;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Lasersoft.Azure.CloudStorage
{
    public static class BlobHelper
    {
        /// <summary>
        /// Uploads the bytes as blob blobId of the container that the SAS URI grants.
        /// </summary>
        public static async Task UploadLargeBlobWithRestAPISasPermissionOnBlobContainer(string containerSasUri, string blobId, byte[] bytes, string licenseNumber)
        {
            var container = new BlobContainerClient(new Uri(containerSasUri));
            using (var stream = new MemoryStream(bytes))
                await container.GetBlobClient(blobId).UploadAsync(stream, overwrite: true);
        }
    }
}
