/*
 * Runs SQL against one VistaDB database whose connection string is process-wide state: setting it
 * redirects every later call, including all MWConfig reads and writes. Each call opens its own
 * connection and disposes it when done.
 */
using System;
using System.Data.Common;

using VistaDB.Provider;

namespace LANRITOR.DataAccess.Sql
{
    public enum DatabaseType
    {
        VistaDB
    }

    public static class SqlHelperGeneric
    {
        /// <summary>
        /// Null until NonMWExperSystemOnly_SetInstance runs.
        /// </summary>
        private static string connectionString;

        #region Static Methods
        // The Mac DM keeps its data in VistaDB only: every query goes to the database set here.
        public static void NonMWExperSystemOnly_SetInstance(string connectionString, DatabaseType databaseType)
        {
            SqlHelperGeneric.connectionString = connectionString;
        }

        public static int ExecuteNonQuery(string sql, params object[] values)
        {
            using (DbConnection connection = new VistaDBConnection(connectionString))
            using (DbCommand command = CreateCommand(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string sql, params object[] values)
        {
            using (DbConnection connection = new VistaDBConnection(connectionString))
            using (DbCommand command = CreateCommand(connection, sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, object[] values)
        {
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                // Positional names: values[0] binds @p0 and values[1] binds @p1, so the SQL text
                // must number its placeholders by argument order; a null argument becomes
                // DBNull.Value.
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? (object)DBNull.Value;
                command.Parameters.Add(parameter);
            }

            return command;
        }
        #endregion
    }
}
