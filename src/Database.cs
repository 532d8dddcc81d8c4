using System;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.Text;
using System.Data.SqlTypes;
using System.Configuration;
using System.IO;
using System.Web;
using System.Reflection;


namespace Velviro.DataAccess
{
    public abstract class Database
    {
        /// <summary>
        /// The last connection string given to a constructor, which the static connectionString
        /// property returns; each instance queries with its own _connectionString.
        /// </summary>
        private static string _sharedConnectionString;

        private readonly string _connectionString;

        protected bool OnErrorResumeNext = false;

        protected SqlException DaSqlException;

        /// <summary>
        /// Reads the "ConnectionString" app setting and fails at construction when it is missing or
        /// empty, naming the config file that was searched.
        /// </summary>
        protected Database()
        {
            _sharedConnectionString = _connectionString = System.Configuration.ConfigurationManager.AppSettings["ConnectionString"];
            if (string.IsNullOrEmpty(_connectionString))
            {
                var message = "Could not find the default connection string in the \"" + GetConfigFile() + "\" file.";
                Logger.Error(message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Takes the connection string as given, with no check for null or empty; the value also
        /// becomes the one that the static connectionString property returns.
        /// </summary>
        protected Database(string connectionString)
        {
            _sharedConnectionString = _connectionString = connectionString;
        }

        #region Connection String
        // ReSharper disable once ConvertToAutoProperty
        public static string connectionString => _sharedConnectionString;

        /// <summary>
        /// Only proves that a connection can be opened; the connection is closed again at once.
        /// </summary>
        public void TestConnectionString()
        {
            var oSqlConnection = new SqlConnection(_connectionString);
            oSqlConnection.Open();
            oSqlConnection.Close();
        }

        public abstract void TestDatabaseVersion();

        /// <summary>
        /// Opens a new connection for the caller to own; on failure the password is masked in the
        /// log before the exception is rethrown unchanged.
        /// </summary>
        private SqlConnection GetOpenSqlConnection()
        {
            try
            {
                var oSqlConnection = new SqlConnection(_connectionString);
                oSqlConnection.Open();
                
                return oSqlConnection;
            }
            catch (Exception e)
            {
                Logger.Error("connectionString = " + GetLoggableConnectionString(), e);
                throw;
            }
        }

        /// <summary>
        /// A connection string the builder cannot parse is logged as "(unreadable)" rather than
        /// letting a second exception hide the connection failure.
        /// </summary>
        private string GetLoggableConnectionString()
        {
            try
            {
                var builder = new SqlConnectionStringBuilder(_connectionString);
                // Only a non-empty password is replaced, so the log never shows "****" for a
                // connection that has no password.
                if (!string.IsNullOrEmpty(builder.Password)) builder.Password = "****";
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return "(unreadable)";
            }
        }
        #endregion


        #region Transaction Methods

        /// <summary>
        /// These transaction fields belong to one instance, so one object can hold at most one open
        /// transaction, and no locking guards them across threads.
        /// </summary>
        bool _sqlTransactionInProgress;
        private SqlConnection _oSqlTransactedConnection;
        private const string ErrBegintransTransAlreadyInProgress = "An error occured while attempting to begin a database transaction, because a transaction was already in progress.";

        private const string ErrBegintrans =
            "An error occured while attempting to begin a database transaction.";

        private const string ErrCommitWhileTransactionNotInProgress = "An error occured while attempting to commit a database transaction, because there was no transaction in progress.";
        
        private SqlTransaction _oSqlTransaction;

        /// <summary>
        /// While a transaction is in progress, every query method on this instance runs on its
        /// connection instead of opening its own.
        /// </summary>
        protected void BeginTransaction()
        {
            if (_sqlTransactionInProgress)
            {
                Logger.Error(ErrBegintransTransAlreadyInProgress);
                throw new Exception(ErrBegintransTransAlreadyInProgress);
            }

            try
            {
                // The flag is set only once the transaction has begun, so a connection that fails
                // to open leaves no transaction in progress.
                _oSqlTransactedConnection = GetOpenSqlConnection();
                _oSqlTransaction = _oSqlTransactedConnection.BeginTransaction();
                _sqlTransactionInProgress = true;
            }
            catch (Exception oEx)
            {
                // A connection that opened but could not begin the transaction is closed again.
                _oSqlTransactedConnection?.Close();
                Logger.Error(ErrBegintrans, oEx);
                throw new Exception(ErrBegintrans, oEx);
            }
        }

        /// <summary>
        /// A Commit or Close failure is rethrown with the flag still set, so a later Commit or
        /// Rollback call reaches the same transaction object again.
        /// </summary>
        protected void CommitTransaction()
        {
            if (_sqlTransactionInProgress)
            {
                try
                {
                    _oSqlTransaction.Commit();
                    _oSqlTransactedConnection.Close();
                    
                    _sqlTransactionInProgress = false;
                }
                catch (Exception e)
                {
                    Logger.Error(_lastCommandString, e);
                    throw;
                }
            }
            else
            {
                Logger.Error(ErrCommitWhileTransactionNotInProgress);
                throw new Exception(ErrCommitWhileTransactionNotInProgress);
            }
        }

        /// <summary>
        /// Reuses the commit error text when no transaction is in progress, so that log line says
        /// "commit" even for a rollback.
        /// </summary>
        protected void RollbackTransaction()
        {
            if (_sqlTransactionInProgress)
            {
                try
                {
                    // The connection is closed only after Rollback succeeds, and the flag is
                    // cleared last, so a failure leaves the instance still marked as transacted.
                    _oSqlTransaction.Rollback();
                    _oSqlTransactedConnection.Close();

                    _sqlTransactionInProgress = false;
                }
                catch (Exception e)
                {
                    Logger.Error(_lastCommandString, e);
                    throw;
                }
            }
            else
            {
                Logger.Error(ErrCommitWhileTransactionNotInProgress);
                throw new Exception(ErrCommitWhileTransactionNotInProgress);
            }
        }
        #endregion


        #region Structured Query Language Command String Methods

        /// <summary>
        /// Executes and returns an ADO.NET SqlDataReader object against the database using the specified SQL command string.
        /// </summary>
        /// <param name="spName"></param>
        /// <param name="parameterValues"></param>
        /// <returns>Returns an ADO.NET SqlDataReader object with results retreived using the stored procedure named by the commandText parameter against the database specified in the connection string.</returns>
        protected SqlDataReader GetReader(string spName, params SqlParameter[] parameterValues)
        {
            // Parameters are logged, and the last command string is recorded, before execution so
            // the error handler below can report the exact call that failed.
            LogDebugSqlParameters(spName, parameterValues);
            
            try
            {
                // Inside a transaction the reader shares the transacted connection, so it must be
                // closed before Commit or Rollback.
                if (_sqlTransactionInProgress)
                    return SqlHelper.ExecuteReader(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues);

                return SqlHelper.ExecuteReader(_connectionString, CommandType.StoredProcedure, spName, parameterValues);
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }


        /// <summary>
        /// This static method executes a stored procedure that returns multiple result sets and stores the results in an ADO.NET DataSet object for use by the application.
        /// </summary>
        /// <param name="spName">This static method executes a stored procedure that returns multiple result sets and stores the results in an ADO.NET DataSet object for use by the application.</param>
        /// <returns>DataSet</returns>
        /// <param name="parameterValues"></param>
        protected DataSet GetDataSet(string spName, params SqlParameter[] parameterValues)
        {
            LogDebugSqlParameters(spName, parameterValues);

            try
            {
                if (_sqlTransactionInProgress)
                    return SqlHelper.ExecuteDataset(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues);

                return SqlHelper.ExecuteDataset(_connectionString, CommandType.StoredProcedure, spName, parameterValues);
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }


        /// <summary>
        /// This static method executes a stored procedure that returns multiple result sets and stores the results in an ADO.NET DataSet object for use by the application.
        /// </summary>
        /// <param name="sql">This static method executes a sql SELECT statement and stores the results in an ADO.NET DataSet object for use by the application.</param>
        /// <returns>DataSet</returns>
        /// <param name="parameterValues"></param>
        protected DataSet GetAdHocDataSet(string sql, params SqlParameter[] parameterValues)
        {
            LogDebugSqlParameters(sql, parameterValues);
            
            try
            {
                if (_sqlTransactionInProgress)
                    return SqlHelper.ExecuteDataset(_oSqlTransaction, CommandType.Text, sql, parameterValues);

                return SqlHelper.ExecuteDataset(_connectionString, CommandType.Text, sql, parameterValues);
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }

        private object GetField(string spName, params SqlParameter[] parameterValues)
        {
            return GetField(true, spName, parameterValues);
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="catchExceptions"></param>
        /// <param name="spName"></param>
        /// <returns>object (left to caller to unbox as string, int, double, etc.)</returns>
        /// <param name="parameterValues"></param>
        private object GetField(bool catchExceptions, string spName, params SqlParameter[] parameterValues)
        {
            LogDebugSqlParameters(spName, parameterValues);

            if (catchExceptions)
            {
                try
                {
                    if (_sqlTransactionInProgress)
                        return SqlHelper.ExecuteScalar(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues);

                    return SqlHelper.ExecuteScalar(_connectionString, CommandType.StoredProcedure, spName, parameterValues);
                }
                catch (Exception e)
                {
                    Logger.Error(_lastCommandString, e);
                    throw;
                }
            }
            else
            {
                if (_sqlTransactionInProgress)
                    return SqlHelper.ExecuteScalar(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues);

                return SqlHelper.ExecuteScalar(_connectionString, CommandType.StoredProcedure, spName, parameterValues);
            }
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>string</returns>
        /// <param name="parameterValues"></param>
        protected string GetString(string defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            try
            {
                // No rows and a database NULL both give defaultValue.
                var result = GetField(spName, parameterValues);
                if (result == null || result == DBNull.Value)
                    return defaultValue;
                return result.ToString();
            }
            catch (NullReferenceException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }


     

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>integer</returns>
        /// <param name="parameterValues"></param>
        protected int GetInt32(int defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            return GetInt32(true, defaultValue, spName, parameterValues);
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="catchExceptions"></param>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>integer</returns>
        /// <param name="parameterValues"></param>
        protected int GetInt32(bool catchExceptions, int defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            if (catchExceptions)
            {
                try
                {
                    // No rows gives defaultValue here, as Convert.ToInt32(null) would return 0;
                    // DBNull throws InvalidCastException and also gives defaultValue.
                    var result = GetField(spName, parameterValues);
                    if (result == null)
                        return defaultValue;
                    return Convert.ToInt32(result);
                }
                catch (NullReferenceException)
                {
                    return defaultValue;
                }
                catch (InvalidCastException)
                {
                    return defaultValue;
                }
                catch (Exception e)
                {
                    Logger.Error(_lastCommandString, e);
                    throw;
                }
            }
            var field = GetField(false, spName, parameterValues);
            if (field == null)
                return defaultValue;
            return Convert.ToInt32(field);
        }


        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>double</returns>
        /// <param name="parameterValues"></param>
        protected double GetDouble(double defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            try
            {
                // Same null behaviour as GetInt32: no rows and a DBNull value give defaultValue.
                var result = GetField(spName, parameterValues);
                if (result == null)
                    return defaultValue;
                return Convert.ToDouble(result);
            }
            catch (NullReferenceException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }


        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>boolean</returns>
        /// <param name="parameterValues"></param>
        protected bool GetBool(bool defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            try
            {
                // No rows gives defaultValue here, as Convert.ToBoolean(null) would return false.
                var result = GetField(spName, parameterValues);
                if (result == null)
                    return defaultValue;
                return Convert.ToBoolean(result);
            }
            catch (NullReferenceException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }


        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>DateTime</returns>
        /// <param name="parameterValues"></param>
        protected DateTime? GetDateTime(DateTime? defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            try
            {
                var result = GetField(spName, parameterValues);
                // The explicit null check makes no rows return defaultValue, unlike the numeric
                // getters.
                if (result == null)
                    return defaultValue;
                return Convert.ToDateTime(result);
            }
            catch (NullReferenceException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }

        /// <summary>
        /// Executes a SQL statement against a connection object, and returns the number of rows affected.
        /// </summary>
        /// <param name="spName"></param>
        /// <returns>Number-of-Rows-Affected (integer)</returns>
        /// <param name="parameterValues"></param>
        protected int ExecuteNonQuery(string spName, params SqlParameter[] parameterValues)
        {
            LogDebugSqlParameters(spName, parameterValues);

            try
            {
                if (_sqlTransactionInProgress)
                    return SqlHelper.ExecuteNonQuery(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues);

                return SqlHelper.ExecuteNonQuery(_connectionString, CommandType.StoredProcedure, spName, parameterValues);
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }
        }

        /// <summary>
        /// Holds the most recent logged command so the catch blocks can write it next to the
        /// exception.
        /// </summary>
        private string _lastCommandString = string.Empty;

        private void LogDebugSqlParameters(string spName, params SqlParameter[] parameterValues)
        {
            _lastCommandString = GetSprocString(spName, parameterValues);
            Logger.Debug(_lastCommandString);
        }

        protected static string GetSprocString(string spName, params SqlParameter[] parameterValues)
        {
            var cmdString = spName;

            foreach (var spVar in parameterValues)
            {
                cmdString += "\n";
                // Both a null and a DBNull value print as NULL, and booleans print as 1 or 0.
                if (spVar.Value == null || spVar.Value == DBNull.Value)
                    cmdString += " " + spVar.ParameterName + "=NULL,";
                else if (spVar.Value is bool && (bool)spVar.Value)
                    cmdString += " " + spVar.ParameterName + "=1,";
                else if (spVar.Value is bool && (bool)spVar.Value == false)
                    cmdString += " " + spVar.ParameterName + "=0,";
                else if (spVar.Value is string || spVar.Value is DateTime)
                    cmdString += $" { spVar.ParameterName }='{ spVar.Value }',";
                else
                    cmdString += $" {spVar.ParameterName}={spVar.Value},";
            }

            // Drops only the trailing comma after the last parameter; with no parameters the name
            // is returned alone.
            if (cmdString.EndsWith(",")) cmdString = cmdString.Substring(0, cmdString.Length - 1);

            // Runs password redaction so a password parameter never reaches the log in plain text.
            return Logger.RedactPasswords(cmdString);
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="defaultValue">Default value returned when NULL.</param>
        /// <param name="spName"></param>
        /// <returns>string</returns>
        /// <param name="parameterValues"></param>
        protected string GetXml(string defaultValue, string spName, params SqlParameter[] parameterValues)
        {
            string xmlString;

            try
            {
                xmlString = GetXml(spName, parameterValues);
                // Empty XML as well as a failure falls back to defaultValue.
                if (String.IsNullOrEmpty(xmlString)) xmlString = defaultValue;
            }
            catch (NullReferenceException)
            {
                return defaultValue;
            }
            catch (InvalidCastException)
            {
                return defaultValue;
            }
            catch (Exception e)
            {
                Logger.Error(_lastCommandString, e);
                throw;
            }

            return xmlString;
        }


        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="spName"></param>
        /// <returns>string</returns>
        /// <param name="parameterValues"></param>
        protected string GetXml(string spName, params SqlParameter[] parameterValues)
        {
            return GetXml(true, spName, parameterValues);
        }

        /// <summary>
        /// Executes the query, and returns the first column of the first row in the result set returned by the query. Extra columns or rows are ignored.
        /// </summary>
        /// <param name="catchExceptions"></param>
        /// <param name="spName"></param>
        /// <returns>string</returns>
        /// <param name="parameterValues"></param>
        protected string GetXml(bool catchExceptions, string spName, params SqlParameter[] parameterValues)
        {
            LogDebugSqlParameters(spName, parameterValues);

            XmlReader xmlReader;
            string strXml;

            if (catchExceptions)
            {
                try
                {
                    // Outside a transaction the XML reader gets a new unopened connection, which
                    // is closed once the XML has been read.
                    using (var oSqlConnection = _sqlTransactionInProgress ? null : new SqlConnection(_connectionString))
                    {
                        xmlReader = _sqlTransactionInProgress ?
                            SqlHelper.ExecuteXmlReader(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues) :
                            SqlHelper.ExecuteXmlReader(oSqlConnection, CommandType.StoredProcedure, spName, parameterValues);

                        strXml = GetStringFromXmlReader(xmlReader);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(_lastCommandString, e);
                    throw;
                }
            }
            else
            {
                using (var oSqlConnection = _sqlTransactionInProgress ? null : new SqlConnection(_connectionString))
                {
                    xmlReader = _sqlTransactionInProgress ?
                        SqlHelper.ExecuteXmlReader(_oSqlTransaction, CommandType.StoredProcedure, spName, parameterValues) :
                        SqlHelper.ExecuteXmlReader(oSqlConnection, CommandType.StoredProcedure, spName, parameterValues);

                    strXml = GetStringFromXmlReader(xmlReader);
                }
            }

            return strXml;
        }

        private static string GetStringFromXmlReader(XmlReader xmlReader)
        {
            var sb = new StringBuilder();
            if (xmlReader != null)
            {
                // The first Read positions on the first node; each ReadOuterXml then takes a whole
                // element and advances, so several top-level fragments are concatenated.
                xmlReader.Read();
                while (xmlReader.ReadState != ReadState.EndOfFile)
                {
                    sb.Append(xmlReader.ReadOuterXml());
                }
                // Closing the reader ends the read; a null reader gives an empty string.
                xmlReader.Close();
            }
            return sb.ToString();
        }
        #endregion


        #region Helper Methods
        /// <summary>
        /// Convert a nullable DateTime to the SqlDateTime equivalent
        /// </summary>
        /// <param name="ndt"></param>
        /// <returns></returns>
        public SqlDateTime ConvertNullableDateTimeToSqlDateTime(DateTime? ndt)
        {
            var dt = SqlDateTime.Null;
            if (ndt != null)
            {
                try
                {
                    dt = ndt.Value;
                }
                catch (Exception)
                {
                    dt = SqlDateTime.Null;
                }
            }
            return dt;
        }

        /// <summary>
        /// Convert a DateTime to the Nullable DateTime equivalent
        /// </summary>
        /// <param name="sqlDateTime"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public DateTime? ConvertSqlDateTimeToNullableDateTime(object sqlDateTime, DateTime? defaultValue)
        {

            DateTime? ndt = defaultValue;
            try
            {
                if (sqlDateTime != DBNull.Value)
                    ndt = Convert.ToDateTime(sqlDateTime);  
            }
            catch (Exception)
            {
                ndt = defaultValue;
            }
            return ndt;
        }
        #endregion

        #region Utilty Methods

        /// <summary>
        /// Used only to name the config file in an error message; outside a web request it is the
        /// entry assembly path plus ".config".
        /// </summary>
        private static string GetConfigFile()
        {
            if (HttpContext.Current == null)
            {
                return Assembly.GetEntryAssembly().Location + ".config";
            }
            else if (HttpContext.Current.Request.PhysicalApplicationPath != null)
            {
                return Path.Combine(HttpContext.Current.Request.PhysicalApplicationPath,"web.config");
            }
            else
                return "unknown";
        }
        #endregion

    }
}
