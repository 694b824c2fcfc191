// Stand-in for Enterprise Library Data and the SQL Server behind it, which these machines lack.
// A Database hands out SqlCommands for stored procedures, as the real one does, and runs each
// procedure as the SQL file <Scripts>/procedures/<name>.sql against a SQLite database through
// Mono.Data.Sqlite. <Scripts>/schema.sql makes the tables in an empty database. The
// connection string is SQLite's ("Data Source=<file>") plus "Scripts=<folder>"; relative paths
// are taken from the program's folder. Parameters are copied by name; a parameter the file uses
// and the caller leaves out is NULL. Positional values bind in the order in which the @names
// first appear in the file. A lock that outlasts the busy timeout fails as SQL Server's deadlock
// victim does.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
            {
                throw new InvalidOperationException("The requested database " + name + " is not defined in configuration.");
            }
            return new Database(settings.ConnectionString);
        }
    }

    public class Database
    {
        static readonly object schemaLock = new object();
        readonly string connectionString;
        readonly string scripts;

        public Database(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            scripts = FullPath(builder["Scripts"].ToString());
            builder.Remove("Scripts");
            builder["Data Source"] = FullPath(builder["Data Source"].ToString());
            // Each procedure runs in its own transaction, not in an ambient one.
            builder["Enlist"] = "N";
            this.connectionString = builder.ConnectionString;
        }

        static string FullPath(string path)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return new SqlCommand(storedProcedureName) { CommandType = CommandType.StoredProcedure };
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(Procedure(command.CommandText), Named(command), sqlite => sqlite.ExecuteNonQuery());
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Run(Procedure(command.CommandText), Named(command), Fill);
        }

        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            string sql = Procedure(storedProcedureName);
            List<string> names = ParameterNames(sql);
            if (names.Count != parameterValues.Length)
            {
                throw new InvalidOperationException("The number of parameters does not match number of values for stored procedure.");
            }
            Dictionary<string, object> values = new Dictionary<string, object>();
            for (int i = 0; i < names.Count; i++)
            {
                values[names[i]] = parameterValues[i];
            }
            return Run(sql, values, Fill);
        }

        static Dictionary<string, object> Named(DbCommand command)
        {
            return command.Parameters.Cast<DbParameter>().ToDictionary(p => p.ParameterName, p => p.Value);
        }

        static DataSet Fill(SqliteCommand sqlite)
        {
            DataSet dataSet = new DataSet();
            new SqliteDataAdapter(sqlite).Fill(dataSet);
            return dataSet;
        }

        static List<string> ParameterNames(string sql)
        {
            return Regex.Matches(sql, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct().ToList();
        }

        string Procedure(string name)
        {
            return File.ReadAllText(Path.Combine(scripts, "procedures", name + ".sql"));
        }

        /// <summary>
        /// Runs the procedure in one transaction on a connection of its own.
        /// </summary>
        T Run<T>(string sql, Dictionary<string, object> values, Func<SqliteCommand, T> execute)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteTransaction transaction = connection.BeginTransaction())
                using (SqliteCommand sqlite = new SqliteCommand(sql, connection, transaction))
                {
                    foreach (string parameter in ParameterNames(sql))
                    {
                        object value;
                        values.TryGetValue(parameter, out value);
                        sqlite.Parameters.Add(new SqliteParameter(parameter, value ?? DBNull.Value));
                    }
                    T result = execute(sqlite);
                    transaction.Commit();
                    return result;
                }
            }
            catch (SqliteException ex) when (ex.ErrorCode == SQLiteErrorCode.Busy || ex.ErrorCode == SQLiteErrorCode.Locked)
            {
                throw new SqliteException("Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.");
            }
        }

        SqliteConnection Open()
        {
            lock (schemaLock)
            {
                SqliteConnection connection = new SqliteConnection(connectionString);
                connection.Open();
                using (SqliteCommand tables = new SqliteCommand("SELECT count(*) FROM sqlite_master", connection))
                {
                    if (Convert.ToInt32(tables.ExecuteScalar()) == 0)
                    {
                        new SqliteCommand(File.ReadAllText(Path.Combine(scripts, "schema.sql")), connection).ExecuteNonQuery();
                    }
                }
                return connection;
            }
        }
    }
}
