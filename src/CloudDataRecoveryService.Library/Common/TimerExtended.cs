namespace CloudDataRecoveryService.Common
{
    /// <summary>
    /// A timer that carries the licence and API key of the backup it fires for.
    /// </summary>
    public class TimerExtended : System.Timers.Timer
    {
        public string LicenseNumber { get; set; }
        public string ApiKey { get; set; }

        public TimerExtended(string licenseNumber, string apiKey)
        {
            LicenseNumber = licenseNumber;
            ApiKey = apiKey;
        }
    }
}
