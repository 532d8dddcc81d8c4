using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

// The tests share the log and the stand-in's database, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velviro.DataAccess.Tests
{
    /// <summary>
    /// A caller's Database subclass that opens the protected members to the tests.
    /// </summary>
    public class TestDatabase : Database
    {
        public TestDatabase()
        {
        }

        public TestDatabase(string connectionString) : base(connectionString)
        {
        }

        public override void TestDatabaseVersion()
        {
        }

        public new SqlDataReader GetReader(string spName, params SqlParameter[] parameterValues) => base.GetReader(spName, parameterValues);
        public new DataSet GetAdHocDataSet(string sql, params SqlParameter[] parameterValues) => base.GetAdHocDataSet(sql, parameterValues);
        public new string GetString(string defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetString(defaultValue, spName, parameterValues);
        public new int GetInt32(int defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetInt32(defaultValue, spName, parameterValues);
        public new double GetDouble(double defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetDouble(defaultValue, spName, parameterValues);
        public new bool GetBool(bool defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetBool(defaultValue, spName, parameterValues);
        public new DateTime? GetDateTime(DateTime? defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetDateTime(defaultValue, spName, parameterValues);
        public new int ExecuteNonQuery(string spName, params SqlParameter[] parameterValues) => base.ExecuteNonQuery(spName, parameterValues);
        public new string GetXml(string defaultValue, string spName, params SqlParameter[] parameterValues) => base.GetXml(defaultValue, spName, parameterValues);
        public new void BeginTransaction() => base.BeginTransaction();
        public new void CommitTransaction() => base.CommitTransaction();
        public new void RollbackTransaction() => base.RollbackTransaction();
        public static string SprocString(string spName, params SqlParameter[] parameterValues) => GetSprocString(spName, parameterValues);
    }

    public static class TestSettings
    {
        /// <summary>
        /// Runs code in a new AppDomain whose config file holds the given text, as a program with
        /// that App.config would run it.
        /// </summary>
        public static void InAppDomain(string applicationBase, string configText, Action<AppDomain> run)
        {
            var config = Path.GetTempFileName();
            File.WriteAllText(config, configText);
            var domain = AppDomain.CreateDomain("config", null, new AppDomainSetup { ApplicationBase = applicationBase, ConfigurationFile = config });
            try
            {
                run(domain);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        public static string Metadata(string key)
        {
            return Path.GetFullPath(typeof(TestSettings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value);
        }
    }

    /// <summary>
    /// log4net configured with a memory appender at debug level, as an application would configure it.
    /// </summary>
    public static class TestLog
    {
        private static readonly MemoryAppender Appender = new MemoryAppender();

        static TestLog()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Logger).Assembly), Appender);
        }

        /// <summary>
        /// The events logged since the last call, as "LEVEL message" with " | ExceptionType" when
        /// one was logged.
        /// </summary>
        public static string[] Take()
        {
            return Appender.PopAllEvents()
                .Select(e => e.Level + " " + e.RenderedMessage + (e.ExceptionObject == null ? "" : " | " + e.ExceptionObject.GetType().Name))
                .ToArray();
        }
    }

    /// <summary>
    /// Starts SQL Server's stand-in (stubs/SqlServer) on the port of the ConnectionString app
    /// setting, with a fresh database file, the example's schema and the tests' procedures.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly Process _server;
        private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public StandInFixture()
        {
            var port = new SqlConnectionStringBuilder(ConfigurationManager.AppSettings["ConnectionString"]).DataSource.Split(',')[1];
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var arguments = $"\"{TestSettings.Metadata("SqlServerStandIn")}\" {port} \"{_database}\" \"{Path.Combine(directory, "schema.sql")}\" \"{Path.Combine(directory, "procedures.sql")}\"";
            _server = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            if (_server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("SQL Server's stand-in did not start: dotnet " + arguments);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.WaitForExit();
            File.Delete(_database);
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
