/*
 * Tests a watcher service that keeps named services running, restarts them at a set time and mails
 * when a message queue grows. Each test builds a fresh Techno_Monitoring_Service after writing its
 * settings. It then drives the watcher either through MonitorServices or by calling its private
 * handlers and OnStart and OnStop by reflection. The service named in Watched runs as a separate
 * process, and Dispose stops it after each test so the next test starts from a stopped service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceProcess;
using System.Threading;
using CYRIVIO_Monitoring_Service;
using Xunit;

namespace Tests
{
    public class WatcherTests : IDisposable
    {
        const string Watched = "Cyrivio_File_Conversion";
        readonly Techno_Monitoring_Service watcher;
        /// <summary>
        /// Controller for the service the tests stop, start and check.
        /// </summary>
        readonly ServiceController watched = new ServiceController(Watched, ".");

        public WatcherTests()
        {
            Helpers.Reset();
            Helpers.Setting("ServiceMachineName", ".");
            // The interval settings are set high, and the tests call the handlers themselves
            // rather than waiting for them.
            Helpers.Setting("TimeInterval", "3600");
            Helpers.Setting("IntervalForMSMQ", "3600");
            Helpers.Setting("TimeIntervalForRestart", "3600");
            // An empty RestartTime is the default here; only ServiceIsRestartedAtRestartTime sets
            // a time.
            Helpers.Setting("RestartTime", "");
            watcher = new Techno_Monitoring_Service();
        }

        /// <summary>
        /// xUnit calls Dispose after each test, so the watched service is stopped before the next
        /// test's constructor runs.
        /// </summary>
        public void Dispose()
        {
            if (watched.Status == ServiceControllerStatus.Running)
            {
                watched.Stop();
                watched.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            watcher.Dispose();
        }

        /// <summary>
        /// Runs the archive service as its own process under the service host.
        /// </summary>
        void StartWatched()
        {
            Helpers.RunService("FMS_File_Convertor_Rar.exe", Watched);
        }

        [Fact]
        public void StoppedServiceIsStartedAndUnknownOneSkipped()
        {
            StartWatched();
            watched.Stop();
            watched.WaitForStatus(ServiceControllerStatus.Stopped);
            // ServicesName is a $-separated list, and the second name has no service behind it.
            Helpers.Setting("ServicesName", Watched + "$No_Such_Service");

            watcher.MonitorServices(false);

            Assert.Equal(ServiceControllerStatus.Running, watched.Status);
            // The stopped service is started and logged, while the unknown name is neither logged
            // nor mailed.
            Assert.Contains(Watched + " Service is started by DALVEVEL Watcher Service", Helpers.Log);
            Assert.DoesNotContain("No_Such_Service", Helpers.Log);
            Assert.Empty(SmtpSink.Mails);
        }

        [Fact]
        public void ServiceThatNeverRunsIsMailedOnceAndTheCheckGoesOn()
        {
            // A program that runs but never reports to the service control manager.
            string record = Path.Combine(Environment.GetEnvironmentVariable("SCM_ROOT"), "Hanging_Service");
            // The record under SCM_ROOT lists Hanging_Service as stopped, with Gateways.exe as its
            // program.
            File.WriteAllText(record, "State=Stopped\nProgram=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gateways.exe") + "\n");
            ServiceController hanging = new ServiceController("Hanging_Service", ".");
            Helpers.Setting("ServicesName", "Hanging_Service");
            // A short TimeInterval lets the started watcher check again and again within the wait.
            Helpers.Setting("TimeInterval", "1");
            Func<int> errors = () => SmtpSink.Mails.Count(m => m.Contains("Error in starting Hanging_Service Service"));
            try
            {
                Helpers.Call(watcher, "OnStart", new object[] { new string[0] });
                Assert.True(Helpers.Until(() => errors() > 0, 45));
                Helpers.Call(watcher, "OnStop");
                // The pause lets any check already running finish before the mails are counted.
                Thread.Sleep(500);

                // Exactly one error mail, although the check repeated.
                Assert.Equal(1, errors());
            }
            finally
            {
                // A start attempt may leave the service running, so it is stopped before its
                // record is deleted.
                if (hanging.Status != ServiceControllerStatus.Stopped)
                {
                    hanging.Stop();
                }
                File.Delete(record);
            }
        }

        [Fact]
        public void ServiceIsRestartedAtRestartTime()
        {
            StartWatched();
            Helpers.Setting("RestartServicesName", Watched);
            // Waiting until second 55 or earlier keeps the HH:mm written below valid when
            // timer2_Elapsed reads it, so the minute does not turn over between the two.
            Helpers.Until(() => DateTime.Now.Second < 55);
            Helpers.Setting("RestartTime", DateTime.Now.ToString("HH:mm"));

            Helpers.Call(watcher, "timer2_Elapsed", null, null);

            Assert.Contains(Watched + " Service is stopped by DALVEVEL Watcher Service", Helpers.Log);
            Assert.Contains(Watched + " Service is started by DALVEVEL Watcher Service", Helpers.Log);
            Assert.Equal(ServiceControllerStatus.Running, watched.Status);
        }

        [Fact]
        public void QueueCountMailsOncePerBandAndStartStopMails()
        {
            Helpers.Setting("MessageQueueLimit", "3");
            // QueuingSystem uses the machine name here, unlike the . used for ServiceMachineName.
            Helpers.Setting("QueuingSystem", Environment.MachineName);
            Helpers.Setting("QueueName", "watchtest");
            MessageQueue queue = MessageQueue.Create(@".\private$\watchtest", false);
            Func<int> countMails = () => SmtpSink.Mails.Count(m => m.Contains("Message Queue Count"));

            Helpers.Call(watcher, "OnStart", new object[] { new string[0] });
            for (int i = 0; i < 3; i++)
            {
                queue.Send("packet " + i);
            }
            Helpers.Call(watcher, "timer4_Elapsed", null, null);
            // A second check with the count unchanged sends no further mail.
            Helpers.Call(watcher, "timer4_Elapsed", null, null);
            Assert.Equal(1, countMails());
            for (int i = 0; i < 100; i++)
            {
                queue.Send("packet " + i);
            }
            // At 103 messages this check sends a second count mail.
            Helpers.Call(watcher, "timer4_Elapsed", null, null);
            Helpers.Call(watcher, "OnStop");

            Assert.Contains("Number of messages in the Message Queue : 103", Helpers.Log);
            // Two count mails in all: one at the first limit and one after the count grew well
            // past it.
            Assert.Equal(2, countMails());
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Service Started"));
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Service Stopped"));
        }
    }
}
