/*
 * Entry point of the Windows service. It lowers the process priority to Idle, reads the working
 * directory from LocalDatabase to place the logs, configures Serilog, then runs the service until
 * it stops.
 */
using Serilog;
using System;
using System.ServiceProcess;
using System.IO;
using CloudDataRecoveryService.Helpers;

namespace CloudDataRecoveryService
{
    static class Program
    {
        static void Main()
        {
            var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            currentProcess.PriorityClass = System.Diagnostics.ProcessPriorityClass.Idle;

            // Read before the logger is configured, so a failure here is not written to the log
            // files.
            var workingSpaceDirectory = LocalDatabase.Get().WorkingSpaceDirectory;

            var logPath = workingSpaceDirectory + "\\logs";

            // Files roll daily and up to 31 are kept, each capped at 1 GiB; because files do not
            // roll on the size limit, later events that day are not written.
            Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug() //non dare il Verbose per favore.
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(logPath, $"CloudDataRecoveryService-.txt"), Serilog.Events.LogEventLevel.Verbose, shared: false, rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31, rollOnFileSizeLimit: false, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

            try
            {
                ServiceBase.Run(new ServiceBase[]
                {
                new CloudDataRecoveryService()
                });
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, ex.Message);
                // Rethrown so the process still fails; the finally block flushes the log before
                // the exception leaves Main.
                throw;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
    }
}
