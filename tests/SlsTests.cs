/*
 * Starts one SLS service for the whole test run and gives the tests helpers to feed it and to read
 * what it did. Sls writes the settings, runs MSMQ.exe as the MSMQ service, makes four private
 * queues and calls the service's OnStart. Tests then Put packets on the input queues, send
 * commands through Client over net.tcp, poll the database with Rows and read queued commands back
 * with Commands. SlsTests checks how packets from each input queue are stored, acknowledged,
 * ignored, refused or retried after a database lock, and how a start without its queue is
 * reported.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
using System.Threading;
using Mono.Data.Sqlite;
using QuavaRa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One SLS service for the whole run, started as the service host starts it, with the
    /// Message Queuing stand-in running and the DCL's queues made.
    /// </summary>
    public static class Sls
    {
        /// <summary>
        /// A static readonly field is set once by the type initializer, so the first test to touch
        /// Sls pays for the start and all later tests share the same service.
        /// </summary>
        public static readonly ZENTAVEX_Service Service = Start();

        static ZENTAVEX_Service Start()
        {
            Helpers.Reset();
            foreach (string[] setting in new[] { new[] { "QueuingSystem", "." }, new[] { "QueueName", "slsqueue" }, new[] { "tkQueueName", "tkqueue" }, new[] { "rtQueueName", "rtqueue" },
                new[] { "ProtocolName", "CYRIVIO" }, new[] { "MessageQueueLimit", "0" }, new[] { "ErrorPacketsLimit", "1" }, new[] { "EnableDetailLog", "1" }, new[] { "IsLiveServer", "1" }, new[] { "OTAExpiryTime", "40" } })
            {
                // Each pair is a setting name and its value, written before the service is created
                // and started.
                Helpers.Setting(setting[0], setting[1]);
            }
            Helpers.RunService("MSMQ.exe", "MSMQ");
            // dclqueue receives the commands the service sends; the other three are the input
            // queues named in the settings.
            foreach (string queue in new[] { "slsqueue", "tkqueue", "rtqueue", "dclqueue" })
            {
                // The false argument makes each queue non-transactional.
                MessageQueue.Create(@".\private$\" + queue, false);
            }
            ZENTAVEX_Service service = new ZENTAVEX_Service();
            // On a thread of its own, as the service host runs it: Mono's ServiceHost.Open leaves an
            // ambient transaction on the thread that opens it.
            Thread host = new Thread(() => Helpers.Call(service, "OnStart", new object[] { new string[0] }));
            host.Start();
            // Join waits for OnStart to finish before the start mail is checked.
            host.Join();
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Service Started"));
            new DataAccess().FrameCommand("0");
            return service;
        }

        /// <summary>
        /// A packet as the DCL queues it.
        /// </summary>
        public static string Packet(int box, string msg, int seqN, string extra = "")
        {
            return "boxID=" + box + ";msg=" + msg + ";seqN=" + seqN + ";origTime=13/12/2026 10:20:30;recvTime=13/12/2026 10:20:31;commMode=GPRS;protocolType=CYRIVIO;"
                + "comm1=127.0.0.1;comm2=5000;isArmed=0;priority=1;TransMode=1;Cntlr_ID=1;Cntlr_Type=1;Comm_mode=1;Param=" + extra;
        }

        public static void Put(string queue, MessagePriority priority, string packet)
        {
            // The label is the current local time as text, in the same format the tests use for
            // expiry times.
            new MessageQueue(@".\private$\" + queue).Send(new Message(packet) { Label = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt"), Priority = priority });
        }

        /// <summary>
        /// The commands queued to the DCL for a box.
        /// </summary>
        public static Message[] Commands(int box)
        {
            // The $ after the box id keeps box 20 from matching box 201's messages. GetAllMessages
            // returns a snapshot and leaves the messages in the queue, so results grow across
            // calls.
            return new MessageQueue(@".\private$\dclqueue").GetAllMessages().Where(m => m.Label.StartsWith(box + "$")).ToArray();
        }

        /// <summary>
        /// The SLS service's net.tcp endpoint, as the web front end and the DCL call it.
        /// </summary>
        public static ISLSReceivingService Client()
        {
            // A new channel is made on each call, with no security on the binding.
            return new ChannelFactory<ISLSReceivingService>(new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8524/SLSService").CreateChannel();
        }

        public static DataTable Rows(string sql)
        {
            DataTable table = null;
            // The result of Until is not checked. If it stops polling, the last, possibly empty,
            // table is returned, and callers that index Rows[0] fail there.
            Helpers.Until(() => (table = Helpers.Query(sql)).Rows.Count > 0);
            return table;
        }
    }

    public class SlsTests
    {
        /// <summary>
        /// Touching Sls.Service ensures the shared service is running before the test.
        /// </summary>
        readonly ZENTAVEX_Service service = Sls.Service;

        public SlsTests()
        {
            Helpers.Reset();
        }

        [Fact]
        public void PacketsFromEachQueueAreStored()
        {
            Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(101, "Position Update-018", 1, "") + ";lat=12.9;lon=77.6;speed=40");
            Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(101, "Send Box Status-022", 2));
            Sls.Put("tkqueue", MessagePriority.High, Sls.Packet(102, "Position Update-018", 1));
            Sls.Put("rtqueue", MessagePriority.Normal, Sls.Packet(103, "Position Update-018", 1));

            // Polls until all four packets, taken from slsqueue, tkqueue and rtqueue, have a
            // history row.
            Assert.True(Helpers.Until(() => Helpers.Query("SELECT * FROM MessageHistory WHERE BoxID IN (101, 102, 103)").Rows.Count == 4));
            DataRow position = Helpers.Query("SELECT * FROM MessageHistory WHERE BoxID = 101 AND SequenceNum = 1").Rows[0];
            // The 018 after the dash becomes type id 18, and the speed=40 appended after Param is
            // stored in Speed.
            Assert.Equal(18L, position["BoxMsgInTypeId"]);
            Assert.Equal(40L, position["Speed"]);
            // The two packets are alike but come from different queues: the one from tkqueue is
            // stored with IsAlarm 1, the one from rtqueue with 0.
            Assert.Equal(1L, Helpers.Query("SELECT IsAlarm FROM MessageHistory WHERE BoxID = 102").Rows[0][0]);
            Assert.Equal(0L, Helpers.Query("SELECT IsAlarm FROM MessageHistory WHERE BoxID = 103").Rows[0][0]);
        }

        [Fact]
        public void AcknowledgementCarriesTheCommandsSendTimeAndClearsIt()
        {
            string command = "IP=127.0.0.1;Port=5000;Message=R;DeviceID=111;Param=300;DCLID=1;UserID=1";
            Sls.Client().ProcessIncomingNotification(command);
            // Rows waits for the command's CommandSent row, which is written as the command is
            // handled.
            DateTime sent = (DateTime)Sls.Rows("SELECT SentDateTime FROM CommandSent WHERE BoxID = 111").Rows[0][0];

            Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(111, "Acknowledgement-020", 5));

            DataRow stored = Sls.Rows("SELECT * FROM MessageHistory WHERE BoxID = 111").Rows[0];
            // The acknowledgement's history row takes its SentDateTime from the pending command's
            // row.
            Assert.Equal(sent, stored["SentDateTime"]);
            Assert.Equal(1L, Helpers.Query("SELECT Ack FROM CommandSent WHERE BoxID = 111").Rows[0][0]);
            // The same command is accepted again, so the acknowledgement also cleared the box's
            // pending command.
            Assert.Equal("Success", Sls.Client().ProcessIncomingNotification(command).ToString());
        }

        [Fact]
        public void LowestPriorityPacketIsIgnoredWithItsReason()
        {
            // A Lowest priority packet uses a different key set, with DataPacket and Reason
            // instead of the box fields.
            Sls.Put("tkqueue", MessagePriority.Lowest, "DataPacket=5B 01 02;Reason=Bad checksum;recvTime=13/12/2026 10:20:31;comm1=127.0.0.9;comm2=5000;commMode=GPRS");

            DataRow ignored = Sls.Rows("SELECT * FROM IgnoredPackets WHERE CommInfo1 = '127.0.0.9'").Rows[0];
            Assert.Equal("Bad checksum", ignored["Reason"]);
            Assert.Contains("DataPacket=5B 01 02", ignored["DataPacket"].ToString());
        }

        [Fact]
        public void RefusedPacketsAreLoggedCountedAndMailed()
        {
            for (int seqN = 1; seqN <= 3; seqN++)
            {
                // speed=300 makes each of the three packets fail to store, and the test expects an
                // error-count mail.
                Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(121, "Position Update-018", seqN) + ";speed=300");
            }

            Assert.True(Helpers.Until(() => SmtpSink.Mails.Any(m => m.Contains("Error Packets Count"))));
            // The refused packet's full text appears in the log, wrapped in string tags.
            Assert.Contains("<string>" + Sls.Packet(121, "Position Update-018", 1) + ";speed=300</string>", Helpers.Log);
            Assert.Contains(SmtpSink.Mails, m => m.Contains("Error in updating the Message in the Database"));
            // None of the refused packets reached MessageHistory.
            Assert.Empty(Helpers.Query("SELECT * FROM MessageHistory WHERE BoxID = 121").Rows);
        }

        [Fact]
        public void DeadlockedPacketGoesBackToTheQueue()
        {
            using (SqliteConnection holder = new SqliteConnection(Helpers.Database))
            {
                holder.Open();
                // An open write transaction holding an insert keeps SQLite's write lock, so the
                // service's insert for box 131 cannot complete.
                SqliteTransaction exclusive = holder.BeginTransaction();
                new SqliteCommand("INSERT INTO Box (BoxID) VALUES (131)", holder, exclusive).ExecuteNonQuery();

                Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(131, "Position Update-018", 1));

                // Waits until the service logs that it put the packet back on the queue.
                Assert.True(Helpers.Until(() => Helpers.Log.Contains("Resending the message to Queue on error while updating the message into the Database(BoxID=131")));
                // Committing frees the lock so the requeued packet can be stored.
                exclusive.Commit();
            }
            // Exactly one row: the failed attempt left nothing behind and the retry stored the
            // packet once.
            Assert.Single(Sls.Rows("SELECT * FROM MessageHistory WHERE BoxID = 131").Rows);
        }

        [Fact]
        public void WithoutMessageQueuingOrItsTemplateTheStartMailsAndReadsNoQueue()
        {
            string scm = Environment.GetEnvironmentVariable("SCM_ROOT");
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceStoppedTemplate.txt");
            // SCM_ROOT and QueueName are swapped and the template moved away for this test only.
            // The finally block restores all three, so other tests and the shared service see the
            // usual values.
            Environment.SetEnvironmentVariable("SCM_ROOT", Helpers.TempFolder());
            Helpers.Setting("QueueName", "nomsmq");
            File.Move(template, template + ".away");
            try
            {
                ZENTAVEX_Service withoutQueues = new ZENTAVEX_Service();
                // This second service is started and stopped on the test thread and never finds a
                // queue named nomsmq.
                Helpers.Call(withoutQueues, "OnStart", new object[] { new string[0] });
                Helpers.Call(withoutQueues, "OnStop");

                // The moved template leads to the file-reading error mail, and the missing queue
                // to the not-installed mail.
                Assert.Contains(SmtpSink.Mails, m => m.Contains("Error in reading file"));
                Assert.Contains(SmtpSink.Mails, m => m.Contains("Messsage Queue Not Installed"));
                Assert.Contains(SmtpSink.Mails, m => m.Contains("Service Stopped"));
                // The start does not create the queue it could not find.
                Assert.False(MessageQueue.Exists(@".\private$\nomsmq"));
            }
            finally
            {
                File.Move(template + ".away", template);
                Environment.SetEnvironmentVariable("SCM_ROOT", scm);
                Helpers.Setting("QueueName", "slsqueue");
            }
        }
    }
}
