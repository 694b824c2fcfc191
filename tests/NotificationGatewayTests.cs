/*
 * Runs the notification service with SMS-based queries and RFID punches switched on, against a
 * separately started gateway program that prints each request it receives. Tests insert rows into
 * the SQLite database and call the service's start or timer handlers by reflection. They then
 * check the gateway's printed request lines, the captured mails and the flags or error text
 * written back to the rows. Gateway starts once per run, when its static field is first used. The
 * constructor uses it, so every test waits for the gateway's start-up line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The gateways stand-in for the whole run, on ports of the tests, with what it prints.
    /// </summary>
    public static class Gateway
    {
        /// <summary>
        /// The SMS URL template stored in each row's SMSsettings, with &lt;#Destination#&gt; and
        /// &lt;#SMSMessage#&gt; left for the service to fill; its port matches the first argument
        /// the gateway is started with.
        /// </summary>
        public const string Sms = "http://127.0.0.1:8095/sms?username=rennedor&password=local&source=RNDR&destination=<#Destination#>&message=<#SMSMessage#>";
        /// <summary>
        /// Set by Start during type initialisation, so the certificate script and the gateway
        /// process run only once per test run.
        /// </summary>
        static readonly List<string> requests = Start();

        static List<string> Start()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Waits for the certificate script to finish, because the gateway is then started with
            // apns-server.p12 from the same folder.
            Process.Start(new ProcessStartInfo("sh", Path.Combine(folder, "make-certificates.sh") + " " + folder) { UseShellExecute = false }).WaitForExit();
            List<string> lines = new List<string>();
            Process gateway = Process.Start(new ProcessStartInfo("mono", "Gateways.exe 8095 2196 apns-server.p12") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder });
            // Output lines arrive on another thread, so the list is locked; e.Data is null when
            // the stream closes, and the readers skip null lines.
            gateway.OutputDataReceived += (sender, e) => { lock (lines) { lines.Add(e.Data); } };
            gateway.BeginOutputReadLine();
            // Kills the gateway when the test domain unloads, so it does not outlive the run.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => gateway.Kill();
            // Blocks for up to 20 seconds until a line starting with "Gateways on" appears; if it
            // never does, the failed assert breaks type initialisation.
            Assert.True(Helpers.Until(() => { lock (lines) { return lines.Any(line => line != null && line.StartsWith("Gateways on")); } }));
            return lines;
        }

        public static List<string> Requests
        {
            get { lock (requests) { return requests.ToList(); } }
        }
    }

    public class NotificationGatewayTests : NotificationServiceTest
    {
        public NotificationGatewayTests() : base("1")
        {
            // Reading Requests forces Gateway to start and confirms its start-up output was
            // recorded.
            Assert.NotEmpty(Gateway.Requests);
        }

        static bool Sent(string destination, string text)
        {
            return Sends(destination, text) > 0;
        }

        static int Sends(string destination, string text)
        {
            // The destination is matched in the raw line and the text only after
            // Uri.UnescapeDataString, so encoded characters such as & or % compare as plain text.
            return Gateway.Requests.Count(line => line != null && line.StartsWith("GET /sms") && line.Contains("destination=" + destination) && Uri.UnescapeDataString(line).Contains(text));
        }

        static object Row(string sql)
        {
            // First column of the first row; throws if the query returns no rows.
            return Helpers.Query(sql).Rows[0][0];
        }

        [Fact]
        public void PendingSmsAreSentOrMarkedWithTheProvidersError()
        {
            Start();
            // 170 characters, more than the 160 of one GSM text, so its request is expected to
            // carry concat=1, while the shorter texts carry concat=0.
            string longText = new string('x', 170);
            // Five rows: a template filled from row fields, the long text, a number with letters,
            // a row with no number, and text that needs URL encoding.
            Helpers.Query("INSERT INTO Notification (MessageInID, userID, Channel, MessageTemplate, MobileNo, SMSsettings, DisplayName, VehicleDescription, MessageDetails) VALUES "
                + "(901, 7, 1, '<#Vehicle#>: <#Message#>', '919800000001', @0, 'Asha', 'Bus 7', 'Overspeed'), "
                + "(902, 7, 1, @1, '919800000002', @0, 'Asha', 'Bus 7', 'Long'), "
                + "(903, 7, 1, 'Bus 8 idle', '98ab', @0, 'Ravi', 'Bus 8', 'Idle'), "
                + "(904, 7, 1, 'Bus 9 idle', NULL, @0, 'Ravi', 'Bus 9', 'Idle'), "
                + "(905, 7, 1, 'Bus 7 & 8 #1 at 100%', '919800000005', @0, 'Asha', 'Bus 7', 'Overspeed')", Gateway.Sms, longText);

            Helpers.Call(service, "notificationChecker_Elapsed", null, null);

            // Row 901's template gets its vehicle and message placeholders filled from the row's
            // fields.
            Assert.True(Sent("919800000001", "Bus 7: Overspeed&concat=0"));
            Assert.True(Sent("919800000002", longText + "&concat=1"));
            Assert.True(Sent("919800000005", "Bus 7 & 8 #1 at 100%&concat=0"));
            Assert.Equal(1L, Row("SELECT IsSent FROM Notification WHERE MessageInID = 901"));
            Assert.Equal(1L, Row("SELECT IsSent FROM Notification WHERE MessageInID = 902"));
            // The invalid number's error is stored on the row and also mailed, as the next
            // assertion checks.
            Assert.Equal("Invalid Destination number", Row("SELECT Error FROM Notification WHERE MessageInID = 903"));
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Error in sending the SMS : Invalid Destination number"));
            // A row without a mobile number is marked with its own error text.
            Assert.Equal("No Mobile Information found !", Row("SELECT Error FROM Notification WHERE MessageInID = 904"));
        }

        [Fact]
        public void VehicleExpirySmsAreSentAndMarked()
        {
            // Deleting earlier rows leaves this as the only pending expiry; the SMS goes out
            // during OnStart.
            Helpers.Query("DELETE FROM VehicleExpiry; INSERT INTO VehicleExpiry (VehId, MobileNo, DisplayName, MessageTemplate, SMSsettings) VALUES (21, '919800000021', 'Bus 21', 'Bus 21 permit expires', @0)", Gateway.Sms);

            Helpers.Call(service, "OnStart", new object[] { new string[0] });

            Assert.True(Sent("919800000021", "Bus 21 permit expires"));
            Assert.Equal(1L, Row("SELECT IsSMSSent FROM VehicleExpiry WHERE VehId = 21"));
        }

        [Fact]
        public void SmsQueriesAreAnsweredOnceOrMarkedWithTheProvidersError()
        {
            Helpers.Query("INSERT INTO SMSBasedQuery (SMSBasedQueryID, MessageInID, userID, MobileNo, DisplayName, FleetName, MessageTemplate, SMSsettings) VALUES "
                + "(31, 931, 7, '919800000031', 'Asha', 'North', 'Bus 7 is at depot', @0), "
                + "(32, 932, 7, '449800000032', 'Ravi', 'North', 'Bus 8 is at school', @0), "
                + "(33, 933, 7, '98ab', 'Ravi', 'North', 'Bus 9 is at school', @0)", Gateway.Sms);

            // The query timer runs each second (SMSBasedQueryTime); two more ticks after the answers.
            Start();
            // First waits until no row has IsSent NULL. It then counts the log lines that mark
            // query ticks and waits for two more, so any resend on later ticks would show up in
            // the send counts.
            Assert.True(Helpers.Until(() => Row("SELECT count(*) FROM SMSBasedQuery WHERE IsSent IS NULL").Equals(0L)));
            Func<int> ticks = () => Helpers.Log.Split('\n').Count(line => line.Contains("SMSBasedQuery Start."));
            int answered = ticks();
            Assert.True(Helpers.Until(() => ticks() >= answered + 2));

            // Exactly one request shows that an answered row is not sent again on later ticks.
            Assert.Equal(1, Sends("919800000031", "Bus 7 is at depot"));
            Assert.True(Sent("449800000032", "Bus 8 is at school"));
            Assert.Equal(2L, Row("SELECT count(*) FROM SMSBasedQuery WHERE SMSBasedQueryID IN (31, 32) AND IsSent = 1"));
            // Row 32 also produces a mail to admin@localhost; row 31 produces none.
            Assert.Contains(SmtpSink.Mails, m => m.Contains("449800000032") && m.Contains("To: admin@localhost"));
            Assert.DoesNotContain(SmtpSink.Mails, m => m.Contains("919800000031"));
            Assert.Equal("Invalid Destination number", Row("SELECT Error FROM SMSBasedQuery WHERE SMSBasedQueryID = 33"));
            // Only one error mail, for row 33, across all the ticks.
            Assert.Single(SmtpSink.Mails, m => m.Contains("Error in sending the SMS : Invalid Destination number"));
        }

        [Fact]
        public void RfidPunchesAreSentByTextAndMailAtStart()
        {
            // After OnStart, the row is expected to be texted, mailed to VehNotificationList with
            // SMSsub as the subject, and left with IsPending 0.
            Helpers.Query("DELETE FROM RFIDPunch; INSERT INTO RFIDPunch (VehId, MsgType, MessageTemplate, MobileNo, DisplayName, SMSsettings, VehNotificationList, SMSsub) VALUES "
                + "(41, '1', 'Meena boarded Bus 41', '919800000041', 'Meena', @0, 'parent@localhost', 'CYRIVIO | Student Boarded')", Gateway.Sms);

            Start();

            Assert.True(Sent("919800000041", "Meena boarded Bus 41"));
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Subject: CYRIVIO | Student Boarded") && m.Contains("Meena boarded Bus 41"));
            Assert.Equal(0L, Row("SELECT IsPending FROM RFIDPunch WHERE VehId = 41"));
        }

        static bool Pushed(string device, string text)
        {
            // Android pushes show up as POST /fcm/send lines and Apple pushes as lines starting
            // with "APNs "; each must hold the device id and the text.
            return Gateway.Requests.Any(line => line != null && line.Contains(device) && line.Contains(text) && (line.StartsWith("POST /fcm/send") || line.StartsWith("APNs ")));
        }

        [Fact]
        public void PendingPushesReachAndroidAndApple()
        {
            Start();
            // 64 hexadecimal characters in upper case, the form of an Apple device token.
            string iPhone = new string('a', 64).ToUpper();
            Helpers.Query("INSERT INTO Notification (MessageInID, userID, Channel, Title, MessageDetails, DevRegID, DevOS) VALUES "
                + "(951, 7, 2, 'Overspeed', 'Bus 7 at 92 km/h', 'android-951', 'A'), "
                + "(952, 7, 3, 'Trip', 'Trip 12 assigned', @0, 'I')", iPhone);

            Helpers.Call(service, "notificationChecker_Elapsed", null, null);

            // Waits with Until because the pushes may reach the gateway after the handler returns.
            Assert.True(Helpers.Until(() => Pushed("android-951", "Bus 7 at 92 km/h") && Pushed(iPhone, "Trip 12 assigned")));
            Assert.Equal(1L, Row("SELECT IsSent FROM Notification WHERE MessageInID = 952"));
        }

        [Fact]
        public void RfidPushesReachDevicesByOsAndAreMarked()
        {
            string iPhone = new string('b', 64).ToUpper();
            Helpers.Query("DELETE FROM RFIDPunch; INSERT INTO RFIDPunch (VehId, MsgType, MessageTemplate, VehNotificationList, SMSsub, IntDevOS) VALUES "
                + "(61, '1', 'Meena left Bus 61', 'android-61', 'Student Alighted', 1), (62, '1', 'Arun left Bus 62', @0, 'Student Alighted', 2)", iPhone);

            Start();

            // IntDevOS 1 is expected to reach the Android line and 2 the Apple line; both texts
            // get the "Parent Notification: " prefix, which is also stored in PushMessage.
            Assert.True(Helpers.Until(() => Pushed("android-61", "Parent Notification: Meena left Bus 61") && Pushed(iPhone, "Parent Notification: Arun left Bus 62")));
            Assert.Equal("Parent Notification: Meena left Bus 61", Row("SELECT PushMessage FROM RFIDPunch WHERE VehId = 61"));
            Assert.Equal(0L, Row("SELECT IsPending FROM RFIDPunch WHERE VehId = 62"));
        }

        [Fact]
        public void CoordinatesBecomeTheAddressOrUnknownLocation()
        {
            // Type 6 rows carry a <#coord:lat,lon#> placeholder that the assertions expect to
            // become an address, or Unknown Location for 1.0,1.0; one row goes by SMS, one by mail
            // and one by Android push.
            Helpers.Query("DELETE FROM RFIDPunch; INSERT INTO RFIDPunch (VehId, MsgType, MessageTemplate, MobileNo, SMSsettings, VehNotificationList, SMSsub, IntDevOS) VALUES "
                + "(71, '6', 'Bus 71 is at <#coord:12.975,77.606#>', '919800000071', @0, NULL, NULL, NULL), "
                + "(72, '6', 'Bus 72 is at <#coord:1.0,1.0#>', NULL, NULL, 'parent@localhost', 'Bus 72 Location', NULL), "
                + "(73, '6', 'Bus 73 is at <#coord:13.06,80.25#>', NULL, NULL, 'android-73', 'Bus 73 Location', 1)", Gateway.Sms);

            Start();

            Assert.True(Sent("919800000071", "Bus 71 is at MG Road, Bengaluru, Karnataka, India"));
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Subject: Bus 72 Location") && m.Contains("Bus 72 is at Unknown Location"));
            Assert.True(Helpers.Until(() => Pushed("android-73", "Bus 73 is at Anna Salai, Chennai")));
        }
    }
}
