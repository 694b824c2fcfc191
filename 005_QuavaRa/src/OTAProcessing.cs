/*
 * Builds the packet list for an over-the-air firmware upgrade. ReadIntelHex flattens the HEX file
 * into one contiguous image, and UpgradeFirmware cuts it into 128-byte chunks. It frames a start
 * packet, the chunks, a CRC packet from Crc16, and empty End and Abort packets, rendering each as
 * a hex string. Any failure empties the list and sets HasError and ErrorMessage instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using log4net;

namespace QuavaRa
{
    /// <summary>
    /// Turns a firmware file (Intel HEX) into the packets of an over-the-air upgrade, framed as
    /// SendMessageToDCL frames commands: '[' length 'O' boxID(3 bytes, least significant first)
    /// type payloadLength sequence(2 bytes) payload checksum ']'. The sequence number is the
    /// packet's place in the list, and a device's answer echoes it (bytes 8-9 here).
    /// </summary>
    public class OTAProcessing : IDisposable
    {
        const int ChunkSize = 128;
        const byte StartPacket = 0, DataPacket = 1, CrcPacket = 2, EndPacket = 3, AbortPacket = 4;

        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The packets in the order they are sent: start, the data chunks, CRC, End, and Abort
        /// last. Empty, with HasError set, when the file can't be read.
        /// </summary>
        public List<StringBuilder> UpgradeFirmware(string hexFilePath, string boxID, ILog log, bool logPackets)
        {
            List<StringBuilder> packets = new List<StringBuilder>();
            try
            {
                uint startAddress;
                byte[] image = ReadIntelHex(hexFilePath, out startAddress);
                // Rounds up: a 300-byte image gives (300 + 127) / 128 = 3 chunks, with the last
                // holding 44 bytes.
                int chunks = (image.Length + ChunkSize - 1) / ChunkSize;
                SendMessageToDCL framer = new SendMessageToDCL();
                int boxNumber = Convert.ToInt32(boxID);

                List<byte[]> payloads = new List<byte[]>();
                // The start payload is 10 bytes: image length (4), chunk count (2) and start
                // address (4), each in BitConverter's machine order, which is least significant
                // first on little-endian hardware.
                payloads.Add(BitConverter.GetBytes(image.Length).Concat(BitConverter.GetBytes((ushort)chunks)).Concat(BitConverter.GetBytes(startAddress)).ToArray());
                for (int chunk = 0; chunk < chunks; chunk++)
                {
                    payloads.Add(image.Skip(chunk * ChunkSize).Take(ChunkSize).ToArray());
                }
                payloads.Add(BitConverter.GetBytes(Crc16(image)));
                payloads.Add(new byte[0]);
                payloads.Add(new byte[0]);

                for (int sequence = 0; sequence < payloads.Count; sequence++)
                {
                    // With 3 chunks, sequence 0 is Start and 1 to 3 are Data. Sequences 4, 5 and 6
                    // give CrcPacket + 0, 1 and 2, so CRC, End and Abort.
                    byte type = sequence == 0 ? StartPacket : sequence <= chunks ? DataPacket : (byte)(CrcPacket + sequence - chunks - 1);
                    List<byte> values = new List<byte> { Convert.ToByte('['), Convert.ToByte('O'), (byte)boxNumber, (byte)(boxNumber >> 8), (byte)(boxNumber >> 16), type, (byte)payloads[sequence].Length, (byte)sequence, (byte)(sequence >> 8) };
                    values.AddRange(payloads[sequence]);
                    // The length is inserted at index 1 once the rest is built, counting the bytes
                    // so far plus itself, the checksum and ']'. A full chunk gives 9 + 128 = 137
                    // bytes, so the length is 140, the frame's full size. The insert also shifts
                    // the sequence to bytes 8-9.
                    values.Insert(1, Convert.ToByte(values.Count + 3));
                    values.Add(framer.GetChecksum(values));
                    values.Add(Convert.ToByte(']'));
                    // Without logging, the bytes become space-separated uppercase hex, such as "5B
                    // 8C 4F ..." for a full data chunk.
                    packets.Add(logPackets ? framer.FrameMessageInHex(boxID, log, values.ToArray()) : new StringBuilder(string.Join(" ", values.Select(value => value.ToString("X2")))));
                }
                framer.Dispose();
            }
            catch (Exception ex)
            {
                // Any exception, such as a non-numeric boxID or a malformed HEX line, lands here.
                // HasError and ErrorMessage are set only here.
                HasError = true;
                ErrorMessage = ex.Message;
                packets.Clear();
                log.Error("Error in reading the firmware file " + hexFilePath + " : " + ex.Message);
            }
            return packets;
        }

        /// <summary>
        /// Reads the data records (00) of an Intel HEX file, with extended segment (02) and linear
        /// (04) addresses, into one image from the lowest address; gaps are 0xFF.
        /// </summary>
        private static byte[] ReadIntelHex(string hexFilePath, out uint startAddress)
        {
            // Keyed by absolute address, so keys come out ascending and a later record for the
            // same address replaces an earlier one.
            SortedDictionary<uint, byte> memory = new SortedDictionary<uint, byte>();
            uint baseAddress = 0;
            int lineNumber = 0;
            foreach (string line in File.ReadAllLines(hexFilePath))
            {
                lineNumber++;
                string record = line.Trim();
                if (record.Length == 0)
                {
                    continue;
                }
                // A record is ':' plus whole byte pairs, so its length is odd. Eleven characters
                // is the minimum: count, address (2), type and checksum.
                if (record[0] != ':' || record.Length < 11 || record.Length % 2 == 0)
                {
                    throw new InvalidDataException("Not an Intel HEX record on line " + lineNumber);
                }
                byte[] bytes = Enumerable.Range(0, (record.Length - 1) / 2).Select(index => Convert.ToByte(record.Substring(1 + index * 2, 2), 16)).ToArray();
                // The count byte plus five overhead bytes must match the length, and all bytes
                // including the checksum must sum to 0 mod 256. The end-of-file record :00000001FF
                // passes, since 0x01 + 0xFF = 0x100, and its type, like any other not listed, is
                // then skipped.
                if (bytes.Length != bytes[0] + 5 || bytes.Aggregate(0, (sum, value) => sum + value) % 256 != 0)
                {
                    throw new InvalidDataException("Bad length or checksum on line " + lineNumber);
                }
                uint address = (uint)(bytes[1] << 8 | bytes[2]);
                switch (bytes[3])
                {
                    case 0x00:
                        for (int index = 0; index < bytes[0]; index++)
                        {
                            memory[baseAddress + address + (uint)index] = bytes[4 + index];
                        }
                        break;
                    case 0x02:
                        // The segment base is the value times 16, so 0x1000 gives 0x10000.
                        baseAddress = (uint)(bytes[4] << 8 | bytes[5]) << 4;
                        break;
                    case 0x04:
                        // The linear base supplies the upper 16 bits, so 0x0800 gives 0x08000000.
                        baseAddress = (uint)(bytes[4] << 8 | bytes[5]) << 16;
                        break;
                }
            }
            if (memory.Count == 0)
            {
                throw new InvalidDataException("No data in the firmware file");
            }
            startAddress = memory.Keys.First();
            // Data at 0x100 to 0x10F and at 0x120 gives a 33-byte image, with 0x110 to 0x11F left
            // at 0xFF.
            byte[] image = Enumerable.Repeat((byte)0xFF, (int)(memory.Keys.Last() - startAddress + 1)).ToArray();
            foreach (KeyValuePair<uint, byte> cell in memory)
            {
                image[cell.Key - startAddress] = cell.Value;
            }
            return image;
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE of the image.
        /// </summary>
        private static ushort Crc16(byte[] image)
        {
            // Processes bits MSB first with polynomial 0x1021, start value 0xFFFF and no final
            // XOR; ASCII "123456789" gives 0x29B1.
            ushort crc = 0xFFFF;
            foreach (byte value in image)
            {
                crc ^= (ushort)(value << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        public void Dispose()
        {
        }
    }
}
