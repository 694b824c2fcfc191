/*
 * Wraps one Enterprise Library database, created from a configured connection, and runs stored
 * procedures that record device packets, sent commands and acknowledgements, and that look up
 * fragmented-message state; a static helper decrypts Base64 AES text. Callers pass packet fields
 * in a Hashtable keyed by fixed names, which the insert methods turn into SqlParameters: required
 * keys are read with ToString and optional ones are added only when present. Every command method
 * stores its command in the shared executionCommand field before running it, so each call replaces
 * the previous command. Errors are not handled here and reach the caller.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Security.Cryptography;
using System.IO;
namespace QuavaRa
{
    public class DataAccess : IDisposable
    {
        #region Constructor 
        public DataAccess()
        {
            // CreateDatabase looks up this connection name in the application configuration; all
            // other instance methods depend on this Database being set.
            rennedorDatabase = DatabaseFactory.CreateDatabase("RENNEDORConnectionString");
        }
        #endregion

        #region decrypting the passwords and other varaibles
        /// <summary>
        /// Reverses an AES encryption whose key and IV both come from PBKDF2 over a fixed
        /// passphrase and salt. The input must be Base64, or FormatException is thrown, and the
        /// plaintext is read as UTF-16, so the encrypting side must have used Encoding.Unicode
        /// bytes.
        /// </summary>
        public static String WebConfigDecrypt(String cipherText)
        {
            string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(EncryptionKey, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                // The same derivation object yields consecutive bytes: the first 32 become the
                // 256-bit key and the next 16 the IV, so the encrypting side must draw them in the
                // same order.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        // Closing the CryptoStream flushes the final block and strips its padding,
                        // so reading ms before this would miss the last bytes; a wrong key usually
                        // surfaces here as CryptographicException. ToArray still works after the
                        // MemoryStream is closed along with it.
                        cs.Close();
                    }
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }
        #endregion

        #region 2. Method To insert packets For 
        /// <summary>
        /// Records a rejected packet through rvlf_sp_UpdateIgnoredPackets. Hashtable values are
        /// passed as they are, so a missing key gives a parameter with a null value, except
        /// DateTimeReceived, whose ToString call would throw.
        /// </summary>
        public void InsertInvalidPackets(Hashtable dataFromPacket)
        {
            try
            {
                IFormatProvider cultureInfo = CultureInfo.CurrentUICulture;
                executionCommand = rennedorDatabase.GetStoredProcCommand("rvlf_sp_UpdateIgnoredPackets");
                // Zero disables the command timeout, so a slow procedure blocks the caller until
                // it finishes.
                executionCommand.CommandTimeout = 0;
                executionCommand.CommandType = CommandType.StoredProcedure;
                executionCommand.Parameters.Add(new SqlParameter("@vcDataPacket", dataFromPacket["DataPacket"]));
                executionCommand.Parameters.Add(new SqlParameter("@vcReason", dataFromPacket["Reason"]));
                // ParseExact demands a two-digit day and month, a 12-hour hour and an AM/PM
                // designator from the current UI culture; the '/' and ':' in the pattern map to
                // that culture's separators, and any other shape throws FormatException.
                executionCommand.Parameters.Add
                    (new SqlParameter("@dtRecDateTime", DateTime.ParseExact(dataFromPacket["DateTimeReceived"].ToString().Trim(),
                    "dd/MM/yyyy hh:mm:ss tt", cultureInfo)));
                executionCommand.Parameters.Add(new SqlParameter("@vcCommInfo1", dataFromPacket["CommInfo1"]));
                executionCommand.Parameters.Add(new SqlParameter("@siCommInfo2", dataFromPacket["CommInfo2"]));
                executionCommand.Parameters.Add(new SqlParameter("@vcCommMode", dataFromPacket["commMode"]));
                rennedorDatabase.ExecuteNonQuery(executionCommand);
            }
            catch
            {
                // Rethrows unchanged, so callers see the original exception.
                throw;
            }
        }
        #endregion
        #region 5. Methods To Execute the SP for inserting the values sent
        /// <summary>
        /// Writes one received message to rvlf_sp_UpdateMessageReceived_TP. Keys such as boxID,
        /// origTime, recvTime, msg, seqN and the controller fields are required, because a missing
        /// one makes ToString throw NullReferenceException; keys tested with ContainsKey are
        /// optional, and their parameters are left out of the command entirely when absent.
        /// </summary>
        public void InsertDataInMessageHistory(Hashtable dataFromPacket, bool isAlarm, bool isIPPacket, bool isACKOrResponse)
        {
            try
            {
                IFormatProvider cultureInfo = CultureInfo.CurrentUICulture;
                executionCommand = rennedorDatabase.GetStoredProcCommand("rvlf_sp_UpdateMessageReceived_TP");
                executionCommand.CommandTimeout = 0;
               
                executionCommand.Parameters.Add(new SqlParameter("@intBoxID", dataFromPacket["boxID"].ToString()));
                // Dashes become slashes before Convert.ToDateTime parses with the current culture,
                // so a dd-MM-yyyy value reads as dd/MM/yyyy; the field order still has to match
                // that culture.
                executionCommand.Parameters.Add(new SqlParameter("@dtOriginDateTime", Convert.ToDateTime(dataFromPacket["origTime"].ToString().Replace('-', '/'))));
                executionCommand.Parameters.Add(new SqlParameter("@dtDateTimeReceived", Convert.ToDateTime(dataFromPacket["recvTime"].ToString().Replace('-', '/'))));
                executionCommand.Parameters.Add(new SqlParameter("@vcCommMode", dataFromPacket["commMode"].ToString()));
                // The type id is the text after the last dash. For msg "MSG-12", LastIndexOf gives
                // 3, so the substring starts at 4 with length 6 - 4 = 2 and yields 12. Without a
                // dash LastIndexOf is -1, so the whole string is converted, and non-numeric text
                // throws FormatException.
                executionCommand.Parameters.Add(new SqlParameter("@tiBoxMsgInTypeId", Convert.ToInt32(dataFromPacket["msg"].ToString().Substring(dataFromPacket["msg"].ToString().LastIndexOf('-') + 1, dataFromPacket["msg"].ToString().Length - (dataFromPacket["msg"].ToString().LastIndexOf('-') + 1)))));                
                executionCommand.Parameters.Add(new SqlParameter("@vcBoxProtocolTypeName", dataFromPacket["protocolType"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@vcCommInfo1", dataFromPacket["comm1"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@siCommInfo2", dataFromPacket["comm2"].ToString()));
                // gps info
                if (dataFromPacket.ContainsKey("okGPS"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@tiValidGps", dataFromPacket["okGPS"].ToString()));
                }
                if (dataFromPacket.ContainsKey("lat"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@dLatitude", dataFromPacket["lat"].ToString()));
                }
                if (dataFromPacket.ContainsKey("lon"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@dLongitude", dataFromPacket["lon"].ToString()));
                }
                if (dataFromPacket.ContainsKey("speed"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@tiSpeed", dataFromPacket["speed"].ToString()));
                }
                if (dataFromPacket.ContainsKey("heading"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@siHeading", dataFromPacket["heading"].ToString()));
                }
                if (dataFromPacket.ContainsKey("snsMask"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@vcSensorMask", dataFromPacket["snsMask"].ToString()));
                }
                //end gps info
                executionCommand.Parameters.Add(new SqlParameter("@vcCustomProp", dataFromPacket["Param"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@bigSequenceNum", dataFromPacket["seqN"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@bitIsArmed", dataFromPacket["isArmed"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@tiPriority", dataFromPacket["priority"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@TransMode", dataFromPacket["TransMode"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@Cntlr_ID", dataFromPacket["Cntlr_ID"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@Cntlr_Type", dataFromPacket["Cntlr_Type"].ToString()));
                executionCommand.Parameters.Add(new SqlParameter("@Comm_mode", dataFromPacket["Comm_mode"].ToString()));

                if (dataFromPacket.ContainsKey("GateWayID"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@GateWayID", dataFromPacket["GateWayID"].ToString()));
                }
                if (dataFromPacket.ContainsKey("Alarm_Lvl"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@Alarm_Lvl", dataFromPacket["Alarm_Lvl"].ToString()));
                }
                if (dataFromPacket.ContainsKey("Cntlr_Mode"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@Cntlr_Mode", dataFromPacket["Cntlr_Mode"].ToString()));
                }
                if (dataFromPacket.ContainsKey("Supvsr_State"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@Supvsr_State", dataFromPacket["Supvsr_State"].ToString()));
                }
                if (dataFromPacket.ContainsKey("Load_State"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@Load_State", dataFromPacket["Load_State"].ToString()));
                }

                if (dataFromPacket.ContainsKey("dtDataIn"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@dtDataIn", dataFromPacket["dtDataIn"].ToString()));
                }
                if (dataFromPacket.ContainsKey("dtAlarm"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@dtAlarm", dataFromPacket["dtAlarm"].ToString()));
                }

                // When the packet carries AlarmMsg, its value fills @bitIsAlarm and the alarm
                // detail keys become eligible. Otherwise the isAlarm argument is used, so
                // @bitIsAlarm is added exactly once either way.
                if (dataFromPacket.ContainsKey("AlarmMsg"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@bitIsAlarm", dataFromPacket["AlarmMsg"].ToString()));
                    if (dataFromPacket.ContainsKey("IsAlarm"))
                    {
                        executionCommand.Parameters.Add(new SqlParameter("@AlarmDet", dataFromPacket["IsAlarm"].ToString()));
                    }
                    if (dataFromPacket.ContainsKey("S1_Available"))
                    {
                        executionCommand.Parameters.Add(new SqlParameter("@S1_Available", dataFromPacket["S1_Available"].ToString()));
                    }
                    if (dataFromPacket.ContainsKey("S2_Available"))
                    {
                        executionCommand.Parameters.Add(new SqlParameter("@S2_Available", dataFromPacket["S2_Available"].ToString()));
                    }
                    if (dataFromPacket.ContainsKey("Return_Delay_inprogress"))
                    {
                        executionCommand.Parameters.Add(new SqlParameter("@Return_Delay_inprogress", dataFromPacket["Return_Delay_inprogress"].ToString()));
                    }
                }
                else
                {
                    executionCommand.Parameters.Add(new SqlParameter("@bitIsAlarm", isAlarm));
                }

                // The sent time is passed only for acknowledgements or responses, and only when
                // the packet has it, using the same dash-to-slash parsing as the other dates.
                if (isACKOrResponse && dataFromPacket.Contains("SentDateTime"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@dtSentDateTime", Convert.ToDateTime(dataFromPacket["SentDateTime"].ToString().Replace('-', '/'))));
                }
                if (dataFromPacket.Contains("Ignition"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@bitIgnitionStatus", dataFromPacket["Ignition"].ToString()));
                }
                if (dataFromPacket.Contains("Odometer"))
                {
                    executionCommand.Parameters.Add(new SqlParameter("@bigOdoMeterReading", dataFromPacket["Odometer"].ToString()));
                }
                rennedorDatabase.ExecuteNonQuery(executionCommand);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Logs an outgoing command through rvlf_sp_UpdateCommandSent. The command type id is taken
        /// from message after its last dash, as for received message types, but it is passed as
        /// text rather than converted.
        /// </summary>
        internal void InsertCommandSent(string deviceID, string message, string commninfor1, string comminfo2,
        string parameter, int sequenceNo, string userID, string sentDateTime, bool isScheduled)
        {
            try
            {


                executionCommand = rennedorDatabase.GetStoredProcCommand("rvlf_sp_UpdateCommandSent");
                IFormatProvider cultureInfo = new CultureInfo("en-US", true);

                executionCommand.CommandTimeout = 0;
                executionCommand.CommandType = CommandType.StoredProcedure;
                executionCommand.Parameters.Add(new SqlParameter("@intBoxID", deviceID));
                // sentDateTime is the day-first text that the service wrote in the current culture.
                executionCommand.Parameters.Add(new SqlParameter("@dtSentDateTime", DateTime.ParseExact(sentDateTime, "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CurrentCulture)));
                executionCommand.Parameters.Add(new SqlParameter("@bigUserId", userID));

                executionCommand.Parameters.Add(new SqlParameter("@tiPriority", SqlDbType.BigInt));
                executionCommand.Parameters.Add(new SqlParameter("@tiBoxMsgOutCmdTypeId",
                                    message.Substring(message.LastIndexOf('-') + 1, message.Length - (message.LastIndexOf('-') + 1))));
                executionCommand.Parameters.Add(new SqlParameter("@vcCommInfo1", commninfor1));
                executionCommand.Parameters.Add(new SqlParameter("@siCommInfo2", comminfo2));
                executionCommand.Parameters.Add(new SqlParameter("@vcCustomProp", parameter));
                executionCommand.Parameters.Add(new SqlParameter("@bigSequenceNum", Convert.ToInt32(sequenceNo)));
                executionCommand.Parameters.Add(new SqlParameter("@bitScheduled", isScheduled));

                rennedorDatabase.ExecuteNonQuery(executionCommand);
            }
            catch
            {
                throw;
            }
        }

        public void UpdateMessageACKOrExpiry(string deviceID, DateTime dateTime, string acknowlegementType)
        {
            try
            {
                executionCommand = rennedorDatabase.GetStoredProcCommand("rvlf_sp_ExpireCommand");
                executionCommand.CommandTimeout = 0;
                executionCommand.CommandType = CommandType.StoredProcedure;

                executionCommand.Parameters.Add(new SqlParameter("@intBoxID", deviceID));
                executionCommand.Parameters.Add(new SqlParameter("@dtSendDateTime", dateTime));
                executionCommand.Parameters.Add(new SqlParameter("@tiAck", acknowlegementType));

                rennedorDatabase.ExecuteNonQuery(executionCommand);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the first result set of rvlf_sp_GetBoxCommInfo. This ExecuteDataSet overload
        /// passes boxID and 0 by position to the procedure's parameters, which Enterprise Library
        /// discovers from the database. Tables[0] throws IndexOutOfRangeException if the procedure
        /// returns no result set.
        /// </summary>
        public DataTable FrameCommand(string boxID)
        {
            DataSet dsCommandSent = new DataSet();
            try
            {
                dsCommandSent = rennedorDatabase.ExecuteDataSet("rvlf_sp_GetBoxCommInfo", boxID, 0);
            }
            catch
            {
                throw;
            }
            return dsCommandSent.Tables[0];
        }


        //**************************ZENTAVEX_Message_Fragmentation sends start*************************
        //to get message sent time for checking with the ota Ack to SLS recd time
        public DataTable GetOTASentTime(string boxID)
        {

            DataSet dsOTASentTime = new DataSet();
            try
            {
                // Same positional call and first-table return as FrameCommand, against
                // rvlf_sp_GetOTAAckTOSLS.
                dsOTASentTime = rennedorDatabase.ExecuteDataSet("rvlf_sp_GetOTAAckTOSLS", boxID, 0);
            }
            catch
            {
                throw;
            }
            return dsOTASentTime.Tables[0];
        }
        //to get ota packets to send to the device
        public DataSet GetOTASeqNo(string boxID, string SeqNo, string opr)
        {

            try
            {
                // Unlike the two lookups above, this builds named parameters and returns the whole
                // DataSet, so callers pick the table themselves; SeqNo and opr are passed as
                // strings.
                executionCommand = rennedorDatabase.GetStoredProcCommand("rvlf_sp_GetOTALastPacket");
                executionCommand.CommandTimeout = 0;
                executionCommand.CommandType = CommandType.StoredProcedure;
                executionCommand.Parameters.Add(new SqlParameter("@Boxid", boxID));
                executionCommand.Parameters.Add(new SqlParameter("@SeqNo", SeqNo));
                executionCommand.Parameters.Add(new SqlParameter("@opr", opr));
                return rennedorDatabase.ExecuteDataSet(executionCommand);
            }
            catch
            {
                throw;
            }
        }
        //**************************ZENTAVEX_Message_Fragmentation sends end*************************

        #endregion
        #region IDisposable Members
        public void Dispose()
        {
            // This only drops the references and closes nothing; any method called afterwards
            // fails with NullReferenceException on the null database.
            rennedorDatabase = null;
            executionCommand = null;
        }
        #endregion
        #region Variables
        /// <summary>
        /// Public and shared by every method: rennedorDatabase is set once by the constructor,
        /// while executionCommand is overwritten by each call and so holds only the most recent
        /// command.
        /// </summary>
        public Database rennedorDatabase = null;
        public DbCommand executionCommand = null;
        #endregion
    }



}
