// Stand-in for Microsoft SQL Server, for the tests and the example only: a small TDS server on
// 127.0.0.1 that runs the SQL it is sent on SQLite. No T-SQL translation, authentication,
// encryption, MARS or bulk copy.
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        // usage: SqlServer <port> <database file> [scripts of GO-separated batches, run in order]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <database file> [script.sql ...]");
                Environment.Exit(2);
            }

            var connectionString = new SqliteConnectionStringBuilder { DataSource = args[1], DefaultTimeout = 30 }.ToString();
            using (var session = new SqlSession(connectionString))
            {
                session.Run("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT NOT NULL)", null);
                foreach (var script in args.Skip(2))
                    foreach (var batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        if (batch.Trim().Length > 0) session.Run(batch, null);
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client, connectionString).Run()) { IsBackground = true }.Start();
            }
        }
    }

    public class ResultSet
    {
        public string[] Names;
        public List<object[]> Rows = new List<object[]>();
    }

    public class Result
    {
        public List<ResultSet> Sets = new List<ResultSet>();
        public int RecordsAffected = -1;
    }

    /// <summary>
    /// One client connection's SQLite connection, with its procedures and its transaction.
    /// </summary>
    public class SqlSession : IDisposable
    {
        private static readonly Regex CreateProcedure = new Regex(@"^\s*(?:--[^\n]*\n\s*)*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private readonly SqliteConnection _connection;
        private SqliteTransaction _transaction;

        public SqlSession(string connectionString)
        {
            _connection = new SqliteConnection(connectionString);
            _connection.Open();
        }

        public Result Run(string sql, List<KeyValuePair<string, object>> parameters)
        {
            var procedure = CreateProcedure.Match(sql);
            if (procedure.Success)
            {
                parameters = new List<KeyValuePair<string, object>>
                {
                    new KeyValuePair<string, object>("@name", procedure.Groups[1].Value.Trim('[', ']')),
                    new KeyValuePair<string, object>("@body", procedure.Groups[3].Value.Trim())
                };
                // Unlike SQL Server, which raises an error when CREATE PROCEDURE names an existing
                // procedure, this replaces the stored body.
                sql = "INSERT OR REPLACE INTO __procedures (name, body) VALUES (@name, @body)";
            }

            var result = new Result();
            using (var command = new SqliteCommand(sql, _connection, _transaction))
            {
                foreach (var parameter in parameters ?? new List<KeyValuePair<string, object>>())
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var set = new ResultSet { Names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray() };
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            set.Rows.Add(row);
                        }
                        result.Sets.Add(set);
                    } while (reader.NextResult());
                    result.RecordsAffected = reader.RecordsAffected;
                }
            }
            return result;
        }

        public Result RunProcedure(string name, List<KeyValuePair<string, object>> parameters)
        {
            var lookup = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("@name", name) };
            var rows = Run("SELECT body FROM __procedures WHERE name = @name", lookup).Sets[0].Rows;
            if (rows.Count == 0) throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            // The body runs as plain SQLite SQL with the caller's parameters bound by name. The
            // declaration text before AS is dropped, so unlike SQL Server no argument is checked
            // against a declared type or given a declared default.
            return Run((string)rows[0][0], parameters);
        }

        public void Begin()
        {
            _transaction = _connection.BeginTransaction();
        }

        public void End(bool commit)
        {
            if (_transaction == null) return;
            if (commit) _transaction.Commit(); else _transaction.Rollback();
            _transaction = null;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
