/*
 * Wraps the notification service's stored procedures. Each public member builds a stored-procedure
 * command through Command, adds its SqlParameters by name and runs it on rennedorDatabase. The Get
 * calls return pending work as multi-table DataSets, and the Update calls afterwards record, item
 * by item, whether each was sent. Every command passes through the shared executionCommand field,
 * which each call overwrites, so the field holds only the last command built.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IxvaLor
{
    /// <summary>
    /// The notification service's stored procedures, one member each, as QuavaRa's DataAccess
    /// calls its own.
    /// </summary>
    public class DataAccess : IDisposable
    {
        #region Constructor
        public DataAccess()
        {
            // Looks up the connection string named RENNEDORConnectionString in the configuration.
            // When it is missing, DatabaseFactory throws InvalidOperationException, so
            // construction fails before any procedure runs.
            rennedorDatabase = DatabaseFactory.CreateDatabase("RENNEDORConnectionString");
        }
        #endregion

        #region Pending notifications
        /// <summary>
        /// Table 0 email, 1 SMS, 2 push, 3 driver push notifications not yet sent.
        /// </summary>
        public DataSet GetPendingNotifiations()
        {
            return Query("rvlf_sp_GetPendingNotifications");
        }

        public DataSet GetPendingServiceNotifications()
        {
            return Query("rvlf_sp_GetPendingServiceNotifications");
        }

        /// <summary>
        /// Marks a notification sent (isSent) or failed with the error text.
        /// </summary>
        public void UpdateNotificaitonsSent(string messageInID, bool isEmail, bool isSent, long userID, string error)
        {
            // The ID stays a string, so SqlParameter infers a string type and any conversion to
            // the procedure's parameter type happens in the database.
            executionCommand = Command("rvlf_sp_UpdateNotificationsSent");
            executionCommand.Parameters.Add(new SqlParameter("@bigMessageInID", messageInID));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsEmail", isEmail));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsSent", isSent));
            executionCommand.Parameters.Add(new SqlParameter("@bigUserID", userID));
            // A null error becomes DBNull.Value so the procedure receives SQL NULL. A SqlParameter
            // whose Value is null would instead count as not supplied.
            executionCommand.Parameters.Add(new SqlParameter("@vcError", (object)error ?? DBNull.Value));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }

        /// <summary>
        /// Follows the same pattern as UpdateNotificaitonsSent for replies to SMS-based queries,
        /// keyed by the query ID and with no user ID.
        /// </summary>
        public void UpdateNotificaitonsSent_SMSBasedQuery(string smsBasedQueryID, bool isEmail, bool isSent, string error)
        {
            executionCommand = Command("rvlf_sp_UpdateSMSBasedQuerySent");
            executionCommand.Parameters.Add(new SqlParameter("@bigSMSBasedQueryID", smsBasedQueryID));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsEmail", isEmail));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsSent", isSent));
            executionCommand.Parameters.Add(new SqlParameter("@vcError", (object)error ?? DBNull.Value));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }

        public void UpdateServiceNotificationsSent()
        {
            // No parameters are passed, so which rows count as sent is decided entirely inside the
            // procedure.
            rennedorDatabase.ExecuteNonQuery(Command("rvlf_sp_UpdateServiceNotificationsSent"));
        }

        public DataSet GetNotificationSettings()
        {
            return Query("rvlf_sp_GetNotificationSettings");
        }
        #endregion

        #region Expiry
        /// <summary>
        /// Organisations whose licence expires in dueFrom to dueTo days: table 0 the summary, table
        /// 1 one mail per organisation.
        /// </summary>
        public DataSet GetOrgExpiryDetails(int dueFrom, int dueTo)
        {
            executionCommand = Command("rvlf_sp_GetOrgExpiryDetails");
            executionCommand.Parameters.Add(new SqlParameter("@intDueFrom", dueFrom));
            executionCommand.Parameters.Add(new SqlParameter("@intDueTo", dueTo));
            return rennedorDatabase.ExecuteDataSet(executionCommand);
        }

        /// <summary>
        /// Table 0 expiry emails, 1 expiry SMS, 2 SMS-status emails, 3 RFID SMS, 4 RFID email,
        /// 5 RFID push.
        /// </summary>
        public DataSet GetVehExpiryDetails()
        {
            return Query("rvlf_sp_GetVehExpiryDetails");
        }

        public void UpdateVehExpiredDetails(string vehID, bool isEmail)
        {
            executionCommand = Command("rvlf_sp_UpdateVehExpiredDetails");
            // vehID is a string like the IDs above, so conversion to the vehicle ID's type happens
            // in the database.
            executionCommand.Parameters.Add(new SqlParameter("@intVehID", vehID));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsEmail", isEmail));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }
        #endregion

        #region Reporting status and SMS-based query
        /// <summary>
        /// Mode 0: one row with the Count of messages received in the last hour. Mode 1: table 0
        /// the summary VehicleStatus, table 1 one row per organisation admin.
        /// </summary>
        public DataSet GetDeviceReportingStatus(int mode)
        {
            executionCommand = Command("rvlf_sp_GetDeviceReportingStatus");
            executionCommand.Parameters.Add(new SqlParameter("@tiMode", mode));
            return rennedorDatabase.ExecuteDataSet(executionCommand);
        }

        public DataSet GetSMSBasedQueryDetails()
        {
            return Query("rvlf_sp_GetSMSBasedQueryDetails");
        }
        #endregion

        #region RFID and alarms
        public void UpdateRFIDStudentSMSDetails(string vehID, bool isPending)
        {
            executionCommand = Command("rvlf_sp_UpdateRFIDStudentSMSDetails");
            executionCommand.Parameters.Add(new SqlParameter("@intVehID", vehID));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsPending", isPending));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }

        public void UpdateRFIDPushStudentSMSDetails(string vehID, string messageDetails, bool isPending)
        {
            executionCommand = Command("rvlf_sp_UpdateRFIDPushStudentSMSDetails");
            executionCommand.Parameters.Add(new SqlParameter("@intVehID", vehID));
            // A null messageDetails leaves Value null, which SqlClient treats as not supplied. The
            // procedure's default for that parameter then applies, or the call fails if it has
            // none.
            executionCommand.Parameters.Add(new SqlParameter("@vcMessageDetails", messageDetails));
            executionCommand.Parameters.Add(new SqlParameter("@bitIsPending", isPending));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }

        public void UpdateAlarmPushNotification(string alarmID)
        {
            executionCommand = Command("rvlf_sp_UpdateAlarmPushNotification");
            executionCommand.Parameters.Add(new SqlParameter("@bigAlarmID", alarmID));
            rennedorDatabase.ExecuteNonQuery(executionCommand);
        }
        #endregion

        private DbCommand Command(string storedProcedure)
        {
            DbCommand command = rennedorDatabase.GetStoredProcCommand(storedProcedure);
            // Zero means no time limit, so long expiry or reporting procedures are not cut off at
            // SqlCommand's 30-second default.
            command.CommandTimeout = 0;
            // Set here so every command runs as a stored procedure, whatever type the Database
            // handed back.
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        private DataSet Query(string storedProcedure)
        {
            // Used by the parameterless procedures; it also stores the command in executionCommand
            // before running it.
            executionCommand = Command(storedProcedure);
            return rennedorDatabase.ExecuteDataSet(executionCommand);
        }

        #region IDisposable Members
        public void Dispose()
        {
            // Nothing is closed here, since rennedorDatabase opens and closes a connection for
            // each call. After Dispose, every member dereferences a null rennedorDatabase, so the
            // instance cannot be used again.
            rennedorDatabase = null;
            executionCommand = null;
        }
        #endregion

        #region Variables
        /// <summary>
        /// Both fields are public. Every member reads rennedorDatabase at call time, and
        /// executionCommand keeps the last command built.
        /// </summary>
        public Database rennedorDatabase = null;
        public DbCommand executionCommand = null;
        #endregion
    }
}
