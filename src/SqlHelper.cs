/*
 * Gives Database two forms of each command runner: one takes a connection string and opens a fresh
 * connection for the call, the other takes a transaction and reuses its connection, leaving it
 * open. Every public method funnels into the private Execute, which builds the SqlCommand,
 * attaches the caller's parameters, runs a delegate for the kind of result and detaches the
 * parameters. Readers need their connection to outlive the call, so the connection-string reader
 * manages its connection itself instead of using the disposing overload. XmlReader has only the
 * transaction and caller-owned connection forms.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace Velviro.DataAccess
{
    /// <summary>
    /// Runs one SqlCommand for Database: with a connection string it opens and closes its own
    /// connection (a reader closes its connection when it is closed); with a transaction the
    /// command runs on the transaction's connection inside it.
    /// </summary>
    internal static class SqlHelper
    {
        /// <summary>
        /// Runs the command on the connection, inside the transaction when one is given, then
        /// detaches the parameters so that the caller can pass them again.
        /// </summary>
        private static T Execute<T>(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            // A null transaction is allowed, which lets the connection-string paths share this
            // method; the transaction forms keep the transaction and connection matched by passing
            // transaction.Connection.
            var command = new SqlCommand(commandText, connection, transaction) { CommandType = commandType };
            if (commandParameters != null) command.Parameters.AddRange(commandParameters);
            var result = execute(command);
            // A SqlParameter can belong to only one SqlParameterCollection at a time, so without
            // this Clear, giving the same parameter objects to another command would throw
            // ArgumentException.
            command.Parameters.Clear();
            return result;
        }

        private static T Execute<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            // The connection is disposed as soon as the delegate returns, so this overload fits
            // only results that are complete when returned: a DataSet, a scalar or a row count.
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return Execute(connection, null, commandType, commandText, commandParameters, execute);
            }
        }

        private static DataSet Fill(SqlCommand command)
        {
            var dataSet = new DataSet();
            // Fill leaves an already open connection open, so closing stays with the using block
            // or the transaction. Each result set becomes one table, which is why callers read
            // Tables[0].
            new SqlDataAdapter(command).Fill(dataSet);
            return dataSet;
        }

        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // Not in a using block: disposing here would close the connection under the reader
            // that is returned.
            var connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                return Execute(connection, null, commandType, commandText, commandParameters, command => command.ExecuteReader(CommandBehavior.CloseConnection));
            }
            catch
            {
                // If opening or executing fails, no reader holds the connection, so it is closed
                // here before the exception goes on; after a successful return the caller's reader
                // owns it.
                connection.Close();
                throw;
            }
        }

        public static SqlDataReader ExecuteReader(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // No CloseConnection here: the connection belongs to the transaction. It stays busy
            // until the caller closes the reader, so no other command can run on it before then.
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, command => command.ExecuteReader());
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, Fill);
        }

        public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, Fill);
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteScalar());
        }

        public static object ExecuteScalar(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, command => command.ExecuteScalar());
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
        }

        public static int ExecuteNonQuery(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, command => command.ExecuteNonQuery());
        }

        public static XmlReader ExecuteXmlReader(SqlTransaction transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, command => command.ExecuteXmlReader());
        }

        /// <summary>
        /// Opens the given connection when it is closed; the reader does not close it.
        /// </summary>
        public static XmlReader ExecuteXmlReader(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // A connection the caller has already opened is used as it is; one opened here is left
            // open for the caller to close.
            if (connection.State != ConnectionState.Open) connection.Open();
            return Execute(connection, null, commandType, commandText, commandParameters, command => command.ExecuteXmlReader());
        }
    }
}
