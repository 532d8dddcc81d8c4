/*
 * Checks the static Logger: how log lines are prefixed with the calling class and method, how
 * password values are masked, the DoAfterLog event, the disabled setting, log4net level checks and
 * the LogWriter adapter for Trace. Results are read back through TestLog, whose memory appender is
 * attached to the log4net repository of Logger's assembly. Tests that change shared state, such as
 * an event handler, the root level or a trace listener, undo it in a finally block so later tests
 * see the defaults.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Velviro.DataAccess.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void GetSprocString_writes_each_parameter_as_SQL_with_the_password_masked()
        {
            var joined = new DateTime(2024, 1, 2);
            // SprocString exposes the protected GetSprocString.
            var text = TestDatabase.SprocString("SaveUser",
                new SqlParameter("@ID", 5), new SqlParameter("@Name", "Ann"), new SqlParameter("@Note", DBNull.Value),
                new SqlParameter("@Active", true), new SqlParameter("@Locked", false), new SqlParameter("@Joined", joined),
                new SqlParameter("@Password", "secret"));

            // Strings and dates are quoted, booleans become 1 or 0 and DBNull becomes NULL.
            // Parameters are joined by a comma and newline.
            Assert.Equal("SaveUser\n @ID=5,\n @Name='Ann',\n @Note=NULL,\n @Active=1,\n @Locked=0,\n @Joined='" + joined + "',\n @Password='****'", text);
            // With no parameters only the procedure name is written.
            Assert.Equal("ListUsers", TestDatabase.SprocString("ListUsers"));
        }

        [Fact]
        public void Logger_prefixes_masks_and_raises_DoAfterLog()
        {
            TestLog.Take();
            var error = new InvalidOperationException("boom");
            string raisedMessage = null;
            var raisedLevel = Logger.ErrorLevel.Info;
            Exception raisedException = null;
            Logger.DoAfterLogHandler handler = (message, level, exception) =>
            {
                raisedMessage = message;
                raisedLevel = level;
                raisedException = exception;
            };
            Logger.DoAfterLog += handler;
            try
            {
                // Covers quoted @Password values, an unquoted pwd value and a Password key in a
                // connection string. Each value becomes '****', the last key is lowercased, and
                // Server is untouched.
                Logger.Warn("login @Password='abc', @Password='def', pwd=xyz;Password=uvw;Server=s", error);
            }
            finally
            {
                Logger.DoAfterLog -= handler;
            }

            // The prefix is PP. followed by the calling class and method.
            var expected = "PP.LoggingTests.Logger_prefixes_masks_and_raises_DoAfterLog: login @Password='****', @Password='****', pwd='****';password='****';Server=s";
            Assert.Equal(new[] { "WARN " + expected + " | InvalidOperationException" }, TestLog.Take());
            // The handler receives the masked, prefixed message without the level text.
            Assert.Equal(expected, raisedMessage);
            Assert.Equal(Logger.ErrorLevel.Warn, raisedLevel);
            Assert.Same(error, raisedException);
        }

        [Fact]
        public void Logger_logs_nothing_when_the_disabled_setting_is_true()
        {
            // A new domain gets its own Logger with only this setting. The count is passed back
            // through domain data.
            TestSettings.InAppDomain(AppDomain.CurrentDomain.BaseDirectory,
                "<configuration><appSettings><add key=\"Velviro.DataAccess.Logger.Disabled\" value=\"true\" /></appSettings></configuration>",
                domain =>
                {
                    domain.DoCallBack(LogOnce);
                    Assert.Equal(0, domain.GetData("logged"));
                });
        }

        /// <summary>
        /// Runs inside the other domain. A disabled Logger neither writes nor raises DoAfterLog, so
        /// the value stored is 0.
        /// </summary>
        private static void LogOnce()
        {
            var raised = 0;
            Logger.DoAfterLog += (message, level, exception) => raised++;
            TestLog.Take();
            Logger.Fatal("not logged while disabled");
            AppDomain.CurrentDomain.SetData("logged", raised + TestLog.Take().Length);
        }

        [Fact]
        public void Logger_keeps_to_the_log4net_level()
        {
            TestLog.Take();
            var root = ((Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly)).Root;
            // At Info, Logger reports Debug as disabled and drops Debug calls. The finally
            // restores Debug, the level TestLog configures.
            root.Level = Level.Info;
            try
            {
                Assert.False(Logger.IsDebugEnabled);
                Assert.True(Logger.IsInfoEnabled);
                Logger.Debug("below the level");
                Logger.Info("logged");
            }
            finally
            {
                root.Level = Level.Debug;
            }

            Assert.EndsWith(": logged", Assert.Single(TestLog.Take()));
        }

        [Fact]
        public void LogWriter_writes_each_trace_write_as_one_debug_line()
        {
            TestLog.Take();
            // LogWriter is a TextWriter, so Trace output reaches Logger through a standard
            // listener.
            var listener = new TextWriterTraceListener(Logger.LogWriter);
            Trace.Listeners.Add(listener);
            try
            {
                Trace.Write("first\nsecond\r\n");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            var logged = Assert.Single(TestLog.Take());
            Assert.StartsWith("DEBUG PP.", logged);
            // Line breaks within one write become spaces and the trailing one is dropped, giving a
            // single debug line.
            Assert.EndsWith(": first second", logged);
        }
    }
}
