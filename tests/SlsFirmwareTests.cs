/*
 * Runs firmware upgrades through the SLS service and answers each firmware packet as a device
 * would. Each test writes an Intel HEX file and starts an upgrade with an OTA notification. It
 * then waits for packets on dclqueue with Packet and replies on slsqueue with Answer, which echoes
 * the packet's id and sequence bytes. Unanswered packets are simulated by Overdue, which backdates
 * the service's private otaCommandsSent row. Packets are read as space-separated hex, so byte n
 * starts at character 3n.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Text;
using QuavaRa;
using Xunit;

namespace Tests
{
    public class SlsFirmwareTests
    {
        readonly ZENTAVEX_Service service = Sls.Service;
        /// <summary>
        /// One path per instance; each test's constructor rewrites the file with 300 bytes of
        /// firmware.
        /// </summary>
        readonly string firmware = Path.Combine(Helpers.TempFolder(), "fw.hex");

        public SlsFirmwareTests()
        {
            Helpers.Reset();
            Write(300);
        }

        /// <summary>
        /// A firmware of the given size in 16-byte data records, then the end-of-file record.
        /// </summary>
        void Write(int size)
        {
            List<string> records = new List<string>();
            for (int address = 0; address < size; address += 16)
            {
                // Intel HEX record header: data length, big-endian 16-bit address, then record
                // type 0 for data. For size 300, the last record starts at 288 and holds
                // Math.Min(16, 12) = 12 bytes.
                List<byte> record = new List<byte> { (byte)Math.Min(16, size - address), (byte)(address >> 8), (byte)address, 0 };
                // Each data byte is its own address cut to a byte, so the content is predictable.
                record.AddRange(Enumerable.Range(address, record[0]).Select(value => (byte)value));
                // The checksum is the two's complement of the sum of the preceding record bytes,
                // so the whole record sums to zero modulo 256.
                record.Add((byte)-record.Sum(value => value));
                records.Add(":" + string.Concat(record.Select(value => value.ToString("X2"))));
            }
            // Standard Intel HEX end-of-file record.
            records.Add(":00000001FF");
            File.WriteAllLines(firmware, records);
        }

        string Upgrade(int box)
        {
            // Colons in the path are written as @@ so that the only colon left in Param is the one
            // after 1.
            return Sls.Client().ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=OTA;DeviceID=" + box + ";Param=1:" + firmware.Replace(":", "@@") + ";DCLID=1;UserID=1").ToString();
        }

        /// <summary>
        /// Waits for the box's next firmware packet and returns its bytes as hex.
        /// </summary>
        static string[] Packet(int box, int count)
        {
            // Messages stay in the queue, so counts only grow and the count-th message is this
            // box's count-th packet.
            Assert.True(Helpers.Until(() => Sls.Commands(box).Length >= count));
            return Sls.Commands(box)[count - 1].Body.ToString().Split(' ');
        }

        /// <summary>
        /// The device's answer: its id (the packet's bytes 3-5), the packet's sequence (bytes 8-9) and a status.
        /// </summary>
        static void Answer(string[] packet, string status = "00 00")
        {
            // Highest priority puts the reply ahead of other packets already waiting on slsqueue.
            Sls.Put("slsqueue", MessagePriority.Highest, "5B " + string.Join(" ", packet.Skip(3).Take(3).Concat(packet.Skip(8).Take(2))) + " " + status + " 00 5D");
        }

        /// <summary>
        /// Makes the box's last firmware packet overdue, as if the device had not answered.
        /// </summary>
        void Overdue(int box, int minutes)
        {
            DataTable upgrades = (DataTable)typeof(ZENTAVEX_Service).GetField("otaCommandsSent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            // Rows.Find needs the table's primary key and takes the box id as text; the time is
            // UTC in the service's dd/MM/yyyy hh:mm:ss tt form.
            upgrades.Rows.Find(box.ToString())["ExpectedDateTime"] = DateTime.Now.ToUniversalTime().AddMinutes(-minutes).ToString("dd/MM/yyyy hh:mm:ss tt");
        }

        [Fact]
        public void UpgradeSendsEachPacketAfterTheLastIsAcceptedAndCompletes()
        {
            Assert.Equal("Success", Upgrade(301));

            List<string> types = new List<string>();
            for (int count = 1; count <= 6; count++)
            {
                string[] packet = Packet(301, count);
                // Byte 6 is read as the packet type; for 300 bytes the expected order is 00, then
                // three 01s, then 02 and 03.
                types.Add(packet[6]);
                Answer(packet);
            }

            Assert.Equal(new[] { "00", "01", "01", "01", "02", "03" }, types);
            // Ack reaching 2 in CommandSent marks the upgrade complete; the test polls because
            // answers are handled from the queue.
            Assert.True(Helpers.Until(() => Helpers.Query("SELECT Ack FROM CommandSent WHERE BoxID = 301").Rows[0]["Ack"].Equals(2L)));
            Assert.Equal(0L, Helpers.Query("SELECT OTASeqNoLastpdated FROM OTAProgress WHERE BoxID = 301").Rows[0][0]);
            Assert.Equal(6, Sls.Commands(301).Length);
        }

        [Fact]
        public void UpgradesOfDifferentSizesAtOnceEachEndAfterTheirOwnLastPacket()
        {
            Assert.Equal("Success", Upgrade(331));
            // Box 331's upgrade has already read the 300-byte file, while 332 gets a 100-byte one
            // and must finish after its own 4 packets rather than the longer upgrade's count.
            Write(100);
            Assert.Equal("Success", Upgrade(332));

            for (int count = 1; count <= 4; count++)
            {
                Answer(Packet(332, count));
            }

            Assert.True(Helpers.Until(() => Helpers.Query("SELECT Ack FROM CommandSent WHERE BoxID = 332").Rows[0]["Ack"].Equals(2L)));
            Assert.Equal(4, Sls.Commands(332).Length);
        }

        [Fact]
        public void UnansweredPacketsAreRetriedThenTheUpgradeIsAborted()
        {
            Assert.Equal("Success", Upgrade(311));
            Answer(Packet(311, 1));
            for (int count = 2; count <= 5; count++)
            {
                // Byte 8 stays 01 on each of packets 2 to 5, because the same packet is resent
                // after every overdue period.
                Assert.Equal("01", Packet(311, count)[8]);
                Overdue(311, 1);
            }
            // After four resends, the sixth packet has type 04 and the upgrade stops.
            Assert.Equal("04", Packet(311, 6)[6]);
            Assert.True(Helpers.Until(() => Helpers.Query("SELECT * FROM OTAProgress WHERE BoxID = 311").Rows.Count == 1));
            Assert.Equal(1L, Helpers.Query("SELECT OTASeqNoLastpdated FROM OTAProgress WHERE BoxID = 311").Rows[0][0]);

            Assert.Equal("Success", Upgrade(312));
            Packet(312, 1);
            // Backdating by 3 minutes instead of 1 yields a type 04 packet at once, without
            // resends.
            Overdue(312, 3);
            Assert.Equal("04", Packet(312, 2)[6]);

            Assert.Equal("Success", Upgrade(313));
            Packet(313, 1);
            // An FF DD message for box 313, sent through the notification path, also leads to a
            // type 04 packet.
            Assert.Equal("Success", Sls.Client().ProcessIncomingNotification("IP=127.0.0.1;Port=5000;Message=FF DD;DeviceID=313;DCLID=1;UserID=1").ToString());
            Assert.Equal("04", Packet(313, 2)[6]);
        }

        [Fact]
        public void UnreadableFirmwareIsAnsweredWithItsErrorAndNothingIsSent()
        {
            File.WriteAllText(firmware, "not a hex file");

            // The error text is returned to the caller and nothing is queued for the box.
            Assert.StartsWith("Error : ", Upgrade(321));
            Assert.Empty(Sls.Commands(321));
        }

        [Fact]
        public void PacketsCarryWhatTheAnswerCheckReads()
        {
            // Builds packets directly, without the queue, for device id 70000; the 300-byte file
            // yields 7 packets.
            List<StringBuilder> packets = new OTAProcessing().UpgradeFirmware(firmware, "70000", log4net.LogManager.GetLogger("LogMessages"), true);

            Assert.Equal(7, packets.Count);
            for (int sequence = 0; sequence < packets.Count; sequence++)
            {
                string packet = packets[sequence].ToString();
                // Characters 24 to 28 are bytes 8 and 9, the pair Answer echoes back, and byte 8
                // carries the packet's index.
                Assert.Equal(sequence.ToString("X2") + " 00", packet.Substring(24, 5));
                // Byte 1 is the packet length in bytes. Each byte takes three characters but the
                // last lacks a trailing space, so an n-byte packet has 3n-1 characters; for "5B
                // 5D" that is (5+1)/3 = 2.
                Assert.Equal("5B " + ((packet.Length + 1) / 3).ToString("X2") + " 4F 70 11 01", packet.Substring(0, 17));
                Assert.EndsWith("5D", packet);
            }
            // Characters 21 and 22 are byte 7; packets 1 and 3 must carry 80 and 2C there.
            Assert.Equal("80", packets[1].ToString().Substring(21, 2));
            Assert.Equal("2C", packets[3].ToString().Substring(21, 2));
        }
    }
}
