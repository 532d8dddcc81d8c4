/*
 * Exercises the Database base class through TestDatabase, which exposes its protected members,
 * against the database that the StandIn collection fixture starts once for the class. Rows are
 * created through the Customer example class and then read back through stored procedures, ad hoc
 * SQL and XML, so a failure in AddCustomer shows up in most tests. Errors are checked both as
 * exception messages and as log lines captured by TestLog. Each logging test first calls
 * TestLog.Take to drop earlier events, because the log is shared and tests run one at a time.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Velviro.DataAccess.Examples;
using Xunit;

namespace Velviro.DataAccess.Tests
{
    /// <summary>
    /// Joins the collection whose fixture starts the server process on the configured port and
    /// deletes its database file when the collection finishes. Without this attribute the fixture
    /// is not created for this class.
    /// </summary>
    [Collection("StandIn")]
    public class DatabaseTests
    {
        /// <summary>
        /// AddNew must come before the property is set, and Save writes the row, after which the
        /// returned object carries the ID the tests look up.
        /// </summary>
        private static Customer AddCustomer(string name)
        {
            var customer = new Customer();
            customer.AddNew();
            customer.Name = name;
            customer.Save();
            return customer;
        }

        private static SqlParameter Value(object value)
        {
            return new SqlParameter("@Value", value);
        }

        [Fact]
        public void Database_without_a_ConnectionString_setting_names_the_config_file()
        {
            // Run as a caller runs it: inside a program (the example), whose config file has no
            // ConnectionString.
            var exe = TestSettings.Metadata("Example");
            // The config text is an empty configuration element, so the new domain has no
            // appSettings at all. The domain's base is the example's directory, so its assemblies
            // load from there.
            TestSettings.InAppDomain(Path.GetDirectoryName(exe), "<configuration/>", domain =>
            {
                // ExecuteAssembly runs the example's entry point, and its exception comes back out
                // of the domain. Assert.Throws requires exactly the type Exception, not a
                // subclass.
                var e = Assert.Throws<Exception>(() => domain.ExecuteAssembly(exe));
                Assert.Equal("Could not find the default connection string in the \"" + exe + ".config\" file.", e.Message);
            });
        }

        [Fact]
        public void TestConnectionString_opens_a_connection_and_throws_for_an_unreachable_server()
        {
            var db = new TestDatabase();
            db.TestConnectionString();
            // Uses a server address expected to be unreachable, and the two-second timeout keeps
            // the failure quick. ThrowsAny accepts any SqlException subclass.
            Assert.ThrowsAny<SqlException>(() => new TestDatabase("Data Source=127.0.0.1,1;Connect Timeout=2").TestConnectionString());
            db.TestConnectionString(); // keeps its own connection string
        }

        [Fact]
        public void BeginTransaction_that_cannot_connect_logs_the_masked_connection_string_and_can_be_tried_again()
        {
            var db = new TestDatabase("Data Source=127.0.0.1,1;User ID=u;Password=secret;Connect Timeout=2");
            // Drops events from earlier tests so the assertions below see only this test's lines.
            TestLog.Take();
            Assert.Throws<Exception>(() => db.BeginTransaction());
            // The second attempt shows the instance is left usable after the first failure. It
            // fails the same way, with the SqlException wrapped as the inner exception of a plain
            // Exception.
            var again = Assert.Throws<Exception>(() => db.BeginTransaction());

            Assert.Equal("An error occured while attempting to begin a database transaction.", again.Message);
            Assert.IsType<SqlException>(again.InnerException);
            var log = TestLog.Take();
            // The logged connection string has the password replaced by '****' and its key written
            // in lowercase, while the rest stays as given.
            Assert.Contains(log, line => line.StartsWith("ERROR PP.DB.") && line.Contains("connectionString = Data Source=127.0.0.1,1;User ID=u;password='****';") && line.EndsWith("| SqlException"));
            Assert.DoesNotContain(log, line => line.Contains("secret"));
        }

        [Fact]
        public void Stored_procedure_reads_return_rows_and_values_or_the_defaults()
        {
            var ann = AddCustomer("Reader Ann");
            // GetAll returns all customers, so the check looks for Ann among rows added by other
            // tests sharing the database.
            Assert.Contains(new Customer().GetAll().Tables[0].Rows.Cast<DataRow>(), row => row["ID"].ToInt(-1) == ann.ID && row["Name"].Equals("Reader Ann"));

            var db = new TestDatabase();
            // Echo returns its argument and Nothing returns no row. Each typed getter gives the
            // default both when nothing comes back and when the value is SQL NULL.
            Assert.Equal("text", db.GetString("default", "Echo", Value("text")));
            Assert.Equal("default", db.GetString("default", "Nothing"));
            Assert.Equal("default", db.GetString("default", "Echo", Value(DBNull.Value)));
            Assert.Equal(42, db.GetInt32(-1, "Echo", Value(42)));
            Assert.Equal(-1, db.GetInt32(-1, "Echo", Value(DBNull.Value)));
            Assert.Equal(-1, db.GetInt32(-1, "Nothing"));
            Assert.Equal(2.5, db.GetDouble(-1, "Echo", Value(2.5)));
            Assert.Equal(-1, db.GetDouble(-1, "Echo", Value(DBNull.Value)));
            Assert.Equal(-1, db.GetDouble(-1, "Nothing"));
            Assert.True(db.GetBool(false, "Echo", Value(true)));
            // A default of true shows that a NULL result yields the default rather than false.
            Assert.True(db.GetBool(true, "Echo", Value(DBNull.Value)));
            Assert.True(db.GetBool(true, "Nothing"));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), db.GetDateTime(null, "Echo", Value(new DateTime(2024, 1, 2, 3, 4, 5))));
            Assert.Null(db.GetDateTime(null, "Echo", Value(DBNull.Value)));
        }

        [Fact]
        public void ExecuteNonQuery_returns_the_rows_affected()
        {
            // The unique name keeps rows added by other tests from being counted.
            var name = "Twin " + Guid.NewGuid();
            AddCustomer(name);
            AddCustomer(name);
            // RenameCustomers changes both rows carrying the name, so the returned count of
            // affected rows is 2.
            Assert.Equal(2, new TestDatabase().ExecuteNonQuery("RenameCustomers", new SqlParameter("@Name", name), new SqlParameter("@NewName", name + " renamed")));
        }

        [Fact]
        public void GetAdHocDataSet_runs_a_select_with_its_parameters()
        {
            var ann = AddCustomer("AdHoc Ann");
            // The SQL text runs as written with @ID bound from the parameter. The DataSet's first
            // table holds the matching row.
            var table = new TestDatabase().GetAdHocDataSet("SELECT Name FROM Customers WHERE ID = @ID", new SqlParameter("@ID", ann.ID)).Tables[0];
            Assert.Equal("AdHoc Ann", Assert.Single(table.Rows.Cast<DataRow>())["Name"]);
        }

        [Fact]
        public void GetXml_returns_the_procedures_xml_or_the_default_when_it_is_empty()
        {
            var ann = AddCustomer("Xml Ann");
            // ToXml writes each customer as a self-closing element with id and name attributes.
            Assert.Contains("<customer id=\"" + ann.ID + "\" name=\"Xml Ann\" />", new Customer().ToXml());
            // Each call gives its connection back: with a pool of one, a second call would wait.
            var db = new TestDatabase(ConfigurationManager.AppSettings["ConnectionString"] + "Max Pool Size=1;Connect Timeout=3");
            Assert.Equal("<none/>", db.GetXml("<none/>", "Nothing"));
            Assert.Equal("<none/>", db.GetXml("<none/>", "Nothing"));
        }

        [Fact]
        public void A_transaction_holds_every_query_of_its_instance_until_rollback_or_commit()
        {
            var ann = AddCustomer("Transacted Ann");
            // The count taken before the transaction, through a separate Customer object, is the
            // baseline for the checks below.
            var count = new Customer().Count();
            var db = new TestDatabase();

            db.BeginTransaction();
            Assert.Equal(1, db.ExecuteNonQuery("DeleteCustomer", new SqlParameter("@ID", ann.ID)));
            // Inside the transaction, db's own queries already see the delete, so its count is one
            // lower.
            Assert.Equal(count - 1, db.GetInt32(-1, "CountCustomers"));
            // Customer's own connection still sees the old count while the delete is uncommitted.
            Assert.Equal(count, new Customer().Count());
            db.RollbackTransaction();
            // After rollback the deleted row can be retrieved again.
            Assert.True(new Customer().Retrieve(ann.ID));

            db.BeginTransaction();
            db.ExecuteNonQuery("DeleteCustomer", new SqlParameter("@ID", ann.ID));
            db.CommitTransaction();
            // Commit makes the delete permanent, so Retrieve reports false.
            Assert.False(new Customer().Retrieve(ann.ID));
        }

        [Fact]
        public void Transaction_calls_out_of_turn_throw_and_log()
        {
            var db = new TestDatabase();
            TestLog.Take();
            // Commit and rollback without a transaction share this message.
            var notInProgress = "An error occured while attempting to commit a database transaction, because there was no transaction in progress.";
            Assert.Equal(notInProgress, Assert.Throws<Exception>(() => db.CommitTransaction()).Message);
            Assert.Equal(notInProgress, Assert.Throws<Exception>(() => db.RollbackTransaction()).Message);
            db.BeginTransaction();
            try
            {
                Assert.Equal("An error occured while attempting to begin a database transaction, because a transaction was already in progress.",
                    Assert.Throws<Exception>(() => db.BeginTransaction()).Message);
            }
            finally
            {
                // Rolls back the open transaction even when the assertion fails, so it does not
                // outlive the test.
                db.RollbackTransaction();
            }
            // Each of the three refused calls writes one ERROR line.
            Assert.Equal(3, TestLog.Take().Count(line => line.StartsWith("ERROR ")));
        }

        [Fact]
        public void A_failing_procedure_logs_its_command_and_rethrows()
        {
            var db = new TestDatabase();
            TestLog.Take();
            // GetReader logs the command at DEBUG before running it, then logs it again at ERROR
            // with the exception type when it fails. The SqlException itself reaches the caller.
            var e = Assert.Throws<SqlException>(() => db.GetReader("NoSuchProcedure", new SqlParameter("@ID", 7)));

            Assert.Contains("NoSuchProcedure", e.Message);
            // The logged name carries the subclass TestDatabase rather than Database. The command
            // text is the procedure name followed by each parameter on its own line.
            Assert.Equal(new[] { "DEBUG PP.DB.TestDatabase.GetReader: NoSuchProcedure\n @ID=7", "ERROR PP.DB.TestDatabase.GetReader: NoSuchProcedure\n @ID=7 | SqlException" }, TestLog.Take());
        }

        [Fact]
        public void Date_helpers_convert_between_nullable_and_SQL_dates()
        {
            var db = new TestDatabase();
            var date = new DateTime(2024, 1, 2);
            Assert.Equal(date, db.ConvertNullableDateTimeToSqlDateTime(date).Value);
            Assert.True(db.ConvertNullableDateTimeToSqlDateTime(null).IsNull);
            // DateTime.MinValue is treated like null and becomes SQL NULL.
            Assert.True(db.ConvertNullableDateTimeToSqlDateTime(DateTime.MinValue).IsNull);
            Assert.Equal(date, db.ConvertSqlDateTimeToNullableDateTime("2024-01-02", null));
            Assert.Null(db.ConvertSqlDateTimeToNullableDateTime(DBNull.Value, null));
            // Text that does not parse as a date gives the supplied default.
            Assert.Equal(date, db.ConvertSqlDateTimeToNullableDateTime("not a date", date));
        }
    }
}
