/*
 * Drives the SLS service's command path through its net.tcp client, where each notification is a
 * semicolon-separated key=value string. The tests check three things: the answer text, the message
 * queued to dclqueue with label box$ip$port$command, and the CommandSent row. Every test resets
 * shared state in its constructor and uses its own box ids, so queued messages left by other tests
 * never match. Some tests reach into the service's private tables by reflection to make a pending
 * command expire without waiting.
 */
using System;
using System.Data;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Text;
using QuavaRa;
using Xunit;

namespace Tests
{
    public class SlsCommandTests
    {
        /// <summary>
        /// Reading Sls.Service starts the shared service on first use, before any command is sent.
        /// </summary>
        readonly ZENTAVEX_Service service = Sls.Service;

        public SlsCommandTests()
        {
            // xUnit builds a new instance for each test, so this reset runs before every one.
            Helpers.Reset();
        }

        static string Command(int box)
        {
            // Only DeviceID varies; Message=R with Param=300 is the command these tests treat as
            // valid.
            return "IP=127.0.0.1;Port=5000;Message=R;DeviceID=" + box + ";Param=300;DCLID=1;UserID=1";
        }

        [Fact]
        public void CommandIsFramedQueuedLoggedAndAnswered()
        {
            string answer = Sls.Client().ProcessIncomingNotification(Command(201)).ToString();

            Assert.Equal("Success", answer);
            // Exactly one message must be queued for box 201; Commands reads the queue without
            // removing messages.
            Message queued = Assert.Single(Sls.Commands(201));
            Assert.Equal("201$127.0.0.1$5000$R", queued.Label);
            Assert.Equal("5B 0E 52 30 30 30 32 30 31 2C 01 00 72 5D", queued.Body);
            DataRow logged = Sls.Rows("SELECT * FROM CommandSent WHERE BoxID = 201").Rows[0];
            Assert.Equal(1L, logged["BoxMsgOutCmdTypeId"]);
            // CustomProp keeps the Param value as text.
            Assert.Equal("300", logged["CustomProp"]);

            Assert.Equal("Success", Sls.Client().ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=W49;DeviceID=204;Param=AB;DCLID=1;UserID=1").ToString());
            Assert.Contains("30 32 30 34 41 42", Assert.Single(Sls.Commands(204)).Body.ToString());
        }

        [Fact]
        public void BadCommandsAreAnsweredWithTheirErrorAndNotQueued()
        {
            ISLSReceivingService sls = Sls.Client();

            Assert.Equal("No Device ID is specified", sls.ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=R;Param=300;DCLID=1;UserID=1").ToString());
            Assert.Equal("Not a valid IP abc", sls.ProcessIncomingNotification("IP=abc;Port=5000;Message=R;DeviceID=202;Param=300;DCLID=1;UserID=1").ToString());
            Assert.Equal("Invaild port for communication : 50a", sls.ProcessIncomingNotification("IP=127.0.0.1;Port=50a;Message=R;DeviceID=202;Param=300;DCLID=1;UserID=1").ToString());
            Assert.Equal("Invalid Command is specified : Q9", sls.ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=Q9;DeviceID=202;DCLID=1;UserID=1").ToString());
            Assert.Equal("No DCL information is provided : R", sls.ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=R;DeviceID=202;Param=300;UserID=1").ToString());
            Assert.StartsWith("Error In instantiating the queue : ", sls.ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=S;DeviceID=203;Param=fast;DCLID=1;UserID=1").ToString());
            // Failed commands queue nothing. The valid command that follows for 202 then succeeds,
            // so no failure left the box marked as busy.
            Assert.Empty(Sls.Commands(202));
            Assert.Empty(Sls.Commands(203));
            Assert.Equal("Success", sls.ProcessIncomingNotification(Command(202)).ToString());
        }

        [Fact]
        public void SecondCommandWaitsUntilTheFirstExpires()
        {
            ISLSReceivingService sls = Sls.Client();
            Assert.Equal("Success", sls.ProcessIncomingNotification(Command(211)).ToString());
            Assert.Equal("Unable to process as already a command is under process.", sls.ProcessIncomingNotification(Command(211)).ToString());

            // messagesSent holds one row per box with a command waiting; Rows.Find relies on that
            // table's primary key and takes the box id as a string.
            DataTable pending = (DataTable)typeof(ZENTAVEX_Service).GetField("messagesSent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // Moving ExpectedDateTime one second into the past, in UTC and the same text format,
            // makes the pending command count as expired.
            pending.Rows.Find("211")["ExpectedDateTime"] = DateTime.Now.ToUniversalTime().AddSeconds(-1).ToString("dd/MM/yyyy hh:mm:ss tt");

            Assert.Equal("Success", sls.ProcessIncomingNotification(Command(211)).ToString());
            // The first command's row, oldest by SQLite rowid, still has Ack 0, so expiry does not
            // mark it acknowledged.
            Assert.Equal(0L, Helpers.Query("SELECT Ack FROM CommandSent WHERE BoxID = 211 ORDER BY rowid").Rows[0]["Ack"]);
            // Two messages, not three, because the refused command was never queued.
            Assert.Equal(2, Sls.Commands(211).Length);
        }

        [Fact]
        public void IPUpdateIsStoredAndAcknowledged()
        {
            byte[] answer = Sls.Client().ProcessIPUpdate(new StringBuilder(Sls.Packet(221, "IP Update-019", 7)));

            Assert.Equal(new byte[] { 0x5B, 0x05, 0x41, 0x44, 0x5D }, answer);
            // The number after the dash in the message name, 019, is stored as BoxMsgInTypeId 19.
            Assert.Equal(19L, Sls.Rows("SELECT * FROM MessageHistory WHERE BoxID = 221").Rows[0]["BoxMsgInTypeId"]);
        }

        [Fact]
        public void MdtMessageIsAcknowledgedToTheBox()
        {
            // The box row gives port 6000 while the packet says 5000, and the queued label expects
            // 6000, so the reply address comes from the Box table.
            Helpers.Query("INSERT INTO Box (BoxID, CommAddressValue, SystemInstalled) VALUES (231, '127.0.0.1:6000', '2')");

            Sls.Put("slsqueue", MessagePriority.Normal, Sls.Packet(231, "Send MDT Message to Server-077", 3, "5|77;Reached;On time"));

            // The packet is handled from the queue in the background, so the test polls until the
            // reply appears.
            Assert.True(Helpers.Until(() => Sls.Commands(231).Length == 1));
            Assert.Equal("231$127.0.0.1$6000$*", Sls.Commands(231)[0].Label);
            Assert.Equal("5|77;Reached;On time", Sls.Rows("SELECT * FROM MessageHistory WHERE BoxID = 231").Rows[0]["CustomProp"]);
        }
    }
}
