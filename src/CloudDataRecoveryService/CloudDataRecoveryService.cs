using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using CloudDataRecoveryService.Models.Customers;
using Serilog;
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace CloudDataRecoveryService
{
    public partial class CloudDataRecoveryService : ServiceBase
    {
        /// <summary>
        /// Only one timer exists at a time. It carries the licence and API key of the single backup
        /// that is due next.
        /// </summary>
        Common.TimerExtended timer;

        public CloudDataRecoveryService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            prepareNextTimer();
        }

        private void WaitEndProcess(int timeout)
        {
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            while (stopWatch.Elapsed < TimeSpan.FromSeconds(timeout))
            {
                bool close = true;
                // A stopped timer means OnElapsed is running a backup: wait until it clears the timer.
                if (timer != null && !timer.Enabled)
                {
                    close = false;
                }
                if (close)
                    break;
                System.Threading.Thread.Sleep(2500);
            }
            stopWatch.Stop();
        }

        protected override void OnStop()
        {
            WaitEndProcess(30);
            if (timer != null)
                timer.Dispose();
        }

        /// <summary>
        /// Schedules only the application with the earliest NextBackupDateTimeUtc among those with
        /// a BackupType other than 0. Any error is logged, and in that case no timer is created.
        /// </summary>
        private void prepareNextTimer()
        {
            try
            {
                var localDatabaseModel = LocalDatabase.Get();

                // With no registered applications there is nothing to schedule, so the service
                // stops itself.
                if (localDatabaseModel.Applications == null || localDatabaseModel.Applications.Count == 0)
                {
                    Stop();
                    return;
                }
                var nextAppItem = localDatabaseModel.Applications
                .Where(x => x.NextBackupDateTimeUtc.HasValue && x.BackupType.Value != BackupTypeItem.SUSPENDED)
                .OrderBy(x => x.NextBackupDateTimeUtc).FirstOrDefault();

                // Likewise when no application has a next date and an active backup type.
                if (nextAppItem == null)
                {
                    Stop();
                    return;
                }

                buildTimer(nextAppItem.LicenseNumber, localDatabaseModel.ApiKey, nextAppItem.NextBackupDateTimeUtc.Value);
            }
            catch (Exception ex)
            {
                Log.Error("prepareTimers() {ex}", ex);
            }
        }

        private void buildTimer(string licenseNumber, string apiKey, DateTime NextBackupDateTimeUtc)
        {
            timer = new Common.TimerExtended(licenseNumber, apiKey);
            // Example: a backup due 2 minutes ago gives -120000 ms, which becomes 15000. An
            // overdue backup therefore runs 15 seconds from now. The timer waits at most
            // int.MaxValue ms (about 24.8 days), so a later backup runs after that wait.
            var interval = (NextBackupDateTimeUtc - DateTime.UtcNow);
            int millisecondInterval = (int)Math.Min(interval.TotalMilliseconds, int.MaxValue);
            if (millisecondInterval < 0)
                millisecondInterval = 15000;
            timer.Interval = millisecondInterval;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnElapsed);
            // Fires once only. OnElapsed builds the next timer itself after the backup finishes.
            timer.AutoReset = false;
            timer.Start();

            Log.Information($"Timer service created license => {timer.LicenseNumber} nextBackupDateTime => {NextBackupDateTimeUtc.ToLocalTime()} millisecondInterval {millisecondInterval}");
        }

        /// <summary>
        /// Email failures are logged and never propagate to the caller.
        /// </summary>
        private void sendEmail(NotificationHubHelper notificationHubHelper, string subject, string body, System.Collections.Generic.List<string> recipients)
        {
            try
            {
                notificationHubHelper.SendListMessages(subject, body, recipients);
            }
            catch (Exception emailEx)
            {
                Log.Error("Errore durante l'invio dell'email => {emailEx}", emailEx);
            }
        }

        /// <summary>
        /// Runs one backup for the timer's licence. On failure it records the error and emails the
        /// customer and supplier. In every case it then schedules the next backup.
        /// </summary>
        public async void OnElapsed(object sender, System.Timers.ElapsedEventArgs args)
        {
            // Capisci quali backup andare a fare, è possibile che più di uno sia in scadenza nello stesso momento,
            // ad esempio l'utente modifica le impostazioni di backup a tal punto da far coincidere il timer di due database
            // oppure due database sullo stesso minuzo in giorni diversi, per questo vedi i log per le date dei backup che di norma oscillano di +- 10 secondi.
            this.timer.Stop();
            // Delegates compare equal by target and method, so this new handler instance still
            // removes the one added in buildTimer.
            this.timer.Elapsed -= new System.Timers.ElapsedEventHandler(this.OnElapsed);

            Log.Information("Timer service stopped license => " + timer.LicenseNumber + " ");

            // Both read the settings, which can fail, so they are built inside the try.
            DatabaseManagerHelper backupHelper = null;
            var response = new Helpers.BackupResult() { Success = false };
            NotificationHubHelper notificationHubHelper = null;
            try
            {
                backupHelper = new DatabaseManagerHelper(timer.LicenseNumber);
                notificationHubHelper = new NotificationHubHelper(timer.ApiKey, timer.LicenseNumber);
                response = await backupHelper.BackupAsync();

                // Turning a reported failure into an exception lets the catch below handle it the
                // same way as a thrown error.
                if (!response.Success)
                    throw new Exception(response.ErrorMessage ?? "Impossibile effettuare il backup consultare il log.");
            }
            catch (Exception ex)
            {
                Log.Error("OnElapsed(object sender, ElapsedEventArgs args) Service backup cloud execution => {ex}", ex);

                // Errors while recording the failure or sending the email are swallowed, so the
                // next timer is still prepared.
                try
                {
                    Helpers.LastServiceBackupErrorHelper.GenerateLastError(ex.Message);
                    var apiResponseLicense = backupHelper.apiResponseLicense;
                    var customerEmail = apiResponseLicense.Response.Customer.Email;
                    var supplierEmail = apiResponseLicense.Response.Supplier.Email;

                    sendEmail(notificationHubHelper, "[BACKUP CLOUD] Attenzione backup non riuscito", "Gentile utente non è stato possibile effettuare il backup schedulato per la licenza " + apiResponseLicense.Response.LicenseNumber + " (" + ex.Message + "). Si consiglia di verificare lo stato dei backup ed eventualmente contattare assistenza.", new System.Collections.Generic.List<string> { customerEmail, supplierEmail });
                }
                catch
                {
                    ;
                }
            }

            // Cleared before the pause, so a stop during the pause finds no timer to dispose.
            // prepareNextTimer assigns a fresh one.
            timer = null;

            Thread.Sleep(5000);
            prepareNextTimer();
        }
    }
}
