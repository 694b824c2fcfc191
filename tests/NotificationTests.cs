/*
 * Covers the notification service's mail paths, with SMS-based queries and RFID punches switched
 * off. NotificationServiceTest, shared with the gateway tests, clears the captured log and mail,
 * writes the timer and due-window settings, calls FrameCommand with "0" and creates the service
 * type by reflection. Start runs OnStart, and Dispose runs OnStop before disposing. Each test
 * inserts rows with Helpers.Query, drives a start or timer handler, and then finds the captured
 * mails by subject and reads back the flags written to the rows.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using IxvaLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The notification service started as the service host starts it, its checks run as its
    /// timers run them, on rows put into the stand-in database.
    /// </summary>
    public abstract class NotificationServiceTest : IDisposable
    {
        /// <summary>
        /// Typed as ServiceBase because the concrete class is not visible to the tests; its
        /// handlers are reached through Helpers.Call.
        /// </summary>
        protected readonly ServiceBase service;

        /// <summary>
        /// enabled ("0" or "1") turns the SMS-based query and the RFID punches on or off.
        /// </summary>
        protected NotificationServiceTest(string enabled)
        {
            Helpers.Reset();
            // The check intervals are set long (3600000 ms is an hour) so timers stay quiet during
            // a test, except SMSBasedQueryTime at one second. DueFrom 0 and DueTo 30 give the
            // window that the licence test relies on: 10 days out is mailed, 90 days out is not.
            foreach (string[] setting in new[] { new[] { "OrgExpiryCheckingDurationInHours", "24" }, new[] { "VehExpiryCheckingDurationInHours", "24" }, new[] { "NotificationTime", "3600000" },
                new[] { "EnableSMSBasedQuery", enabled }, new[] { "SMSBasedQueryTime", "1000" }, new[] { "EnableRFIDSMS", enabled }, new[] { "RFIDSMSTriggerTime", "3600000" },
                new[] { "DueFrom", "0" }, new[] { "DueTo", "30" }, new[] { "RequiresProxy", "false" } })
            {
                Helpers.Setting(setting[0], setting[1]);
            }
            new QuavaRa.DataAccess().FrameCommand("0");
            // The service class is internal to its program.
            service = (ServiceBase)Activator.CreateInstance(typeof(DataAccess).Assembly.GetType("IxvaLor.RENNEDOR_Notification_Service"));
        }

        public void Dispose()
        {
            Helpers.Call(service, "OnStop");
            service.Dispose();
        }

        protected void Start()
        {
            // Wrapping the empty string[] in object[] makes it OnStart's single argument.
            Helpers.Call(service, "OnStart", new object[] { new string[0] });
        }
    }

    public class NotificationTests : NotificationServiceTest
    {
        public NotificationTests() : base("0")
        {
        }

        static string Mail(string subject)
        {
            // The first captured mail whose Subject header contains the text, or null.
            return SmtpSink.Mails.FirstOrDefault(m => m.Contains("Subject: " + subject));
        }

        [Fact]
        public void PendingEmailsAreMailedWithTheirFieldsAndMarked()
        {
            Start();
            // Row 801 fills the template placeholders and gets a subject built from fleet,
            // vehicle, message and suffix. Row 802's address contains "reject", so SmtpSink
            // refuses it and the row keeps IsSent 0 with an error.
            Helpers.Query("INSERT INTO Notification (MessageInID, userID, Channel, MessageTemplate, Email, DisplayName, FleetName, VehicleDescription, MessageDetails, Subjectsufix, Speed) VALUES "
                + "(801, 7, 0, 'Dear <#User#>, <#Vehicle#> ran at <#Speed#> km/h', 'fleet@localhost', 'Asha', 'North', 'Bus 7', 'Overspeed', 'Alert', '92'), "
                + "(802, 7, 0, 'Dear <#User#>', 'reject@localhost', 'Ravi', '', 'Bus 8', 'Idle', 'Info', NULL);"
                + "INSERT INTO ServiceNotification VALUES (7, 'Asha', 'fleet@localhost', 'Bus 7 service due', 'Oil change', NULL)");

            Helpers.Call(service, "notificationChecker_Elapsed", null, null);

            Assert.Contains("Dear Asha, Bus 7 ran at 92 km/h", Mail("North | Bus 7 | Overspeed | Alert"));
            Assert.Equal(1L, Helpers.Query("SELECT IsSent FROM Notification WHERE MessageInID = 801").Rows[0][0]);
            Assert.Equal(0L, Helpers.Query("SELECT IsSent FROM Notification WHERE MessageInID = 802").Rows[0][0]);
            Assert.NotEmpty(Helpers.Query("SELECT Error FROM Notification WHERE MessageInID = 802").Rows[0][0].ToString());
            Assert.Contains("Oil change", Mail("Bus 7 service due"));
            Assert.Equal(1L, Helpers.Query("SELECT IsSent FROM ServiceNotification WHERE UserId = 7").Rows[0][0]);
        }

        [Fact]
        public void OrganisationLicenceExpiryIsMailedAtStart()
        {
            // Two mails are expected: one to the sales address naming only the organisation
            // expiring in 10 days, and one to that organisation itself.
            Helpers.Query("DELETE FROM Organisation; INSERT INTO Organisation VALUES ('Acme', date('now', '+10 days'), 'acme@localhost', 'sales@localhost'), ('Later', date('now', '+90 days'), 'later@localhost', 'sales@localhost')");

            Start();

            string[] mails = SmtpSink.Mails.Where(m => m.Contains("Organization License Expiry Notification")).ToArray();
            Assert.Equal(2, mails.Length);
            Assert.Contains(mails, m => m.Contains("To: sales@localhost") && m.Contains("Acme : licence expires on") && !m.Contains("Later"));
            Assert.Contains(mails, m => m.Contains("To: acme@localhost") && m.Contains("Dear Acme"));
        }

        [Fact]
        public void VehicleAndDriverExpiryAreMailedAtStart()
        {
            // The row with VehId 11 is expected under the vehicle subject and the NULL VehId row
            // under the driver subject.
            Helpers.Query("DELETE FROM VehicleExpiry; DELETE FROM VehicleSMSStatus; INSERT INTO VehicleExpiry (VehId, VehExpiryList, VehNotificationList) VALUES (11, 'Bus 7 insurance expires', 'fleet@localhost'), (NULL, 'Driver Ravi licence expires', 'fleet@localhost');"
                + "INSERT INTO VehicleSMSStatus VALUES ('SMS pack of Bus 7 ends', 'fleet@localhost', 'CYRIVIO | SMS Status')");

            Start();

            Assert.Contains("Bus 7 insurance expires", Mail("CYRIVIO | Vehicle Related Expiry Notification"));
            Assert.Contains("Driver Ravi licence expires", Mail("CYRIVIO | Driver Related Expiry Notification"));
            Assert.Contains("SMS pack of Bus 7 ends", Mail("CYRIVIO | SMS Status"));
            Assert.Equal(1L, Helpers.Query("SELECT IsEmailSent FROM VehicleExpiry WHERE VehId = 11").Rows[0][0]);
        }

        [Fact]
        public void ReportingStatusIsMailedToEmailListAndAdmins()
        {
            Start();
            Helpers.Query("DELETE FROM VehicleReportingStatus; INSERT INTO VehicleReportingStatus VALUES ('Asha', 'asha@localhost', 'Bus 7 silent since 09:00')");

            // One status row is expected to produce three mails: the summary, the non-reporting
            // list to the row's address, and an info mail.
            Helpers.Call(service, "VehStatusNotification_Elapsed", null, null);

            Assert.Contains("Asha : Bus 7 silent since 09:00", Mail("CYRIVIO | Vehicle Reporting Status Notification"));
            Assert.Contains("To: asha@localhost", Mail("CYRIVIO | Non-Reporting Vehicles"));
            Assert.NotNull(Mail("CYRIVIO | Info | No Communication from Devices"));
        }

        [Fact]
        public void FailingCheckMailsItsErrorAtMostThreeTimesInARow()
        {
            Start();
            // A DueFrom that is not a number makes the organisation expiry check fail on each
            // tick.
            Helpers.Setting("DueFrom", "soon");
            Func<int> errorMails = () => SmtpSink.Mails.Count(m => m.Contains("Error in checking Org Expiry"));

            // Four failing ticks give only three error mails. After SendEmailOnError with a
            // different message, the same error is mailed once more, giving four.
            for (int tick = 0; tick < 4; tick++)
            {
                Helpers.Call(service, "orgExpiryNotification_Elapsed", null, null);
            }
            Assert.Equal(3, errorMails());
            Helpers.Call(service, "SendEmailOnError", "another error");
            Helpers.Call(service, "orgExpiryNotification_Elapsed", null, null);
            Assert.Equal(4, errorMails());

            // Called here so the stop mail can be checked; Dispose calls OnStop again afterwards.
            Helpers.Call(service, "OnStop");
            Assert.NotNull(Mail("CYRIVIO | Notification Service | Info | Service Started"));
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Subject: CYRIVIO | Notification Service | Info | Service Stopped"));
        }
    }
}
