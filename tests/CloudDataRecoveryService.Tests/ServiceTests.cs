/*
 * Drives the service's timer loop by reflection through its private OnStart, OnStop and timer
 * field, using the settings that TestSettings writes. One test lets the overdue hotel run fail and
 * waits until the timer moves on to the retail application. The other checks the interval for a
 * far-off backup and that OnStop waits while a backup runs. It also checks that an unreadable
 * settings file is recorded as an error.
 */
using CloudDataRecoveryService.Common;
using CloudDataRecoveryService.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CloudDataRecoveryService.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly TestSettings settings = new TestSettings();

        /// <summary>
        /// The service keeps its current TimerExtended here. The tests read it to see which licence
        /// comes next and write it to mimic a running or finished backup.
        /// </summary>
        private static readonly FieldInfo timerField = typeof(CloudDataRecoveryService).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance);

        public void Dispose() => settings.Dispose();

        [Fact]
        public void ScheduledRunEndsAtTheRefusedLicenceAndPreparesTheOtherApplication()
        {
            // Clearing first means that a flag found later was written by this run.
            LastServiceBackupErrorHelper.ClearLastError();
            var service = new CloudDataRecoveryService();
            TestSettings.CallPrivate(service, "OnStart", (object)new string[0]);

            var timer = (TimerExtended)timerField.GetValue(service);
            Assert.Equal(settings.HotelLicense, timer.LicenseNumber);
            // Hotel was due two minutes ago and retail one minute ago, so hotel goes first; being
            // overdue, it waits 15000 ms.
            Assert.Equal(15000, timer.Interval);

            var stopwatch = Stopwatch.StartNew();
            // Polls every half second, for at most 60 seconds, until the timer belongs to the
            // retail licence, which means the hotel run has ended.
            while ((timerField.GetValue(service) as TimerExtended)?.LicenseNumber != settings.RetailLicense && stopwatch.Elapsed.TotalSeconds < 60)
                Thread.Sleep(500);
            TestSettings.CallPrivate(service, "OnStop");

            Assert.Equal(settings.RetailLicense, ((TimerExtended)timerField.GetValue(service)).LicenseNumber);
            Assert.True(LastServiceBackupErrorHelper.ExistsLastError());
            Assert.Equal(DateTime.Now.Date.AddDays(1) + new TimeSpan(3, 0, 0), settings.Stored(settings.HotelLicense).NextBackupDateTimeUtc.Value.ToLocalTime());
            // Hotel was rescheduled to tomorrow at 03:00 after failing, while retail, not yet run,
            // keeps its past due date.
            Assert.True(settings.Stored(settings.RetailLicense).NextBackupDateTimeUtc < DateTime.UtcNow);
        }

        [Fact]
        public void FarBackupWaitsTheLongestIntervalStopWaitsForARunningBackupAndUnreadableSettingsFailTheRun()
        {
            settings.Model.Applications.ForEach(x => x.NextBackupDateTimeUtc = DateTime.UtcNow.AddDays(30));
            settings.Save();
            var service = new CloudDataRecoveryService();
            TestSettings.CallPrivate(service, "OnStart", (object)new string[0]);
            var timer = (TimerExtended)timerField.GetValue(service);
            // Thirty days is about 2,592,000,000 ms, more than int.MaxValue (2,147,483,647), and
            // the interval comes out as int.MaxValue.
            Assert.Equal(int.MaxValue, timer.Interval);

            // OnElapsed stops the timer while the backup runs and clears it when the backup ends.
            timer.Stop();
            // OnStop must return only after the field turns null, so its duration falls between
            // three and ten seconds.
            Task.Delay(3000).ContinueWith(_ => timerField.SetValue(service, null));
            var stopwatch = Stopwatch.StartNew();
            TestSettings.CallPrivate(service, "OnStop");
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 3, 10);

            LastServiceBackupErrorHelper.ClearLastError();
            timerField.SetValue(service, new TimerExtended(settings.HotelLicense, settings.Model.ApiKey));
            // Truncated JSON in the settings file makes the next tick fail and write the error
            // flag.
            File.WriteAllText(LocalDatabase.LocalDatabaseFilename, "{\"Applications\":[{");
            service.OnElapsed(null, null);
            Assert.True(LastServiceBackupErrorHelper.ExistsLastError());
        }
    }
}
