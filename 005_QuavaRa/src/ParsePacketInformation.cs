using System;
using System.Collections;
using log4net;

namespace QuavaRa
{
    /// <summary>
    /// Reads the packet text the DCL queues ("key=value;key=value", as commands are written) and
    /// stores it through DataAccess.
    /// </summary>
    public class ParsePacketInformation : IDisposable
    {
        /// <summary>
        /// Each entry is split at its first '='. An entry with no '=' belongs to the value before
        /// it, so an MDT Param such as "Param=5|77;Reached;On time" keeps its ';'.
        /// </summary>
        public Hashtable GetDataInPacket(string packet)
        {
            Hashtable dataInPacket = new Hashtable();
            string lastKey = null;
            foreach (string entry in packet.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = entry.IndexOf('=');
                if (split < 0 && lastKey != null)
                {
                    dataInPacket[lastKey] = dataInPacket[lastKey] + ";" + entry;
                }
                else if (split > 0)
                {
                    lastKey = entry.Substring(0, split).Trim();
                    dataInPacket[lastKey] = entry.Substring(split + 1);
                }
            }
            return dataInPacket;
        }

        /// <summary>
        /// Stores the packet in the message history. Returns "" when stored, else the database's
        /// error text.
        /// </summary>
        public string LogMessagesInDatabase(bool isAlarm, Hashtable dataInPacket, ILog log, bool isAck)
        {
            try
            {
                DataAccess dataAccess = new DataAccess();
                dataAccess.InsertDataInMessageHistory(dataInPacket, isAlarm, false, isAck);
                dataAccess.Dispose();
                return string.Empty;
            }
            catch (Exception ex)
            {
                log.Error("Error in updating the Message in the Database : " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Stores a packet the DCL marked invalid, with the Reason it gives, as an ignored packet.
        /// </summary>
        public void LogInvalidData(string packet, Hashtable dataInPacket, ILog log)
        {
            try
            {
                dataInPacket["DataPacket"] = packet;
                dataInPacket["DateTimeReceived"] = (dataInPacket["recvTime"] == null ? DateTime.Now : Convert.ToDateTime(dataInPacket["recvTime"].ToString().Replace('-', '/'))).ToString("dd/MM/yyyy hh:mm:ss tt");
                dataInPacket["CommInfo1"] = dataInPacket["comm1"];
                dataInPacket["CommInfo2"] = dataInPacket["comm2"];
                DataAccess dataAccess = new DataAccess();
                dataAccess.InsertInvalidPackets(dataInPacket);
                dataAccess.Dispose();
            }
            catch (Exception ex)
            {
                log.Error("Error in updating the Invalid Packet in the Database : " + ex.Message);
            }
        }

        public void Dispose()
        {
        }
    }
}
