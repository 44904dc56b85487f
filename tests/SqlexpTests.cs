/*
 * Runs the program's Main in-process against a throwaway SQLite file and checks its exit code,
 * captured console lines and written files. The constructor builds a two-row items table before
 * each test and Dispose deletes the folder afterwards. Parallel runs are disabled for the assembly
 * because Run swaps the process-wide Console.Out.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sqlexp.Tests
{
    public class SqlexpTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own folder and database, since xUnit creates
        /// a fresh class instance for every test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string db;

        public SqlexpTests()
        {
            Directory.CreateDirectory(folder);
            db = Path.Combine(folder, "test.db");
            using (var con = new SqliteConnection("Data Source=" + db))
            {
                con.Open();
                new SqliteCommand("CREATE TABLE items (id INTEGER, name TEXT, price REAL)", con).ExecuteNonQuery();
                var insert = new SqliteCommand("INSERT INTO items VALUES (@id, @name, @price)", con);
                // The second row tests CSV escaping: its name holds a comma and double quotes, and
                // its price is null.
                foreach (var row in new[] { new object[] { 1, "日本語", 2.5 }, new object[] { 2, "a,\"b\"", DBNull.Value } })
                {
                    insert.Parameters.Clear();
                    insert.Parameters.AddWithValue("@id", row[0]);
                    insert.Parameters.AddWithValue("@name", row[1]);
                    insert.Parameters.AddWithValue("@price", row[2]);
                    insert.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Restores Console.Out in finally even if Main throws. RemoveEmptyEntries drops blank
        /// lines, so the line counts asserted by tests ignore empty output lines.
        /// </summary>
        private static (int code, string[] lines) Run(params string[] args)
        {
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                int code = global::sqlexp.sqlexp.Main(args);
                return (code, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                Console.SetOut(saved);
            }
        }

        [Fact]
        public void HelpWithNoArgumentsOrSlashQuestion()
        {
            foreach (var args in new[] { new string[0], new[] { "/?" } })
            {
                var (code, lines) = Run(args);
                Assert.Equal(0, code);
                Assert.Contains("  [-q query]          CSVの元となるテーブルまたはクエリを指定します。", lines);
            }
        }

        [Fact]
        public void OptionWithoutValueIsRefused()
        {
            var (code, lines) = Run("-q");
            Assert.Equal(1, code);
            Assert.Equal(new[] { "パラメタが不足しているか値が不正です。" }, lines);
        }

        [Fact]
        public void TableWithHeaderQuotesStringColumns()
        {
            var (code, lines) = Run("-d", db, "-q", "items", "-h", "-c");
            Assert.Equal(0, code);
            Assert.Equal(4, lines.Length);
            // Embedded quotes are doubled and the whole field is quoted, and the null price
            // becomes an empty last field, leaving a trailing comma.
            Assert.Equal(new[] { "\"id\",\"name\",\"price\"", "1,\"日本語\",2.5", "2,\"a,\"\"b\"\"\"," }, lines.Take(3));
            Assert.StartsWith("2 件のエクスポートが完了しました。 ", lines[3]);
        }

        [Fact]
        public void QueryWithEncloseAllQuotesEveryField()
        {
            var (code, lines) = Run("-d", db, "-q", "SELECT id, price FROM items ORDER BY id", "-C");
            Assert.Equal(0, code);
            Assert.Equal(new[] { "\"1\",\"2.5\"", "\"2\",\"\"" }, lines.Take(2));
        }

        [Fact]
        public void OutputFileIsShiftJisAndOverwritten()
        {
            string path = Path.Combine(folder, "out.csv");
            // The first run writes a header. The second run omits it, so the file holding only
            // data rows shows it was overwritten, not appended.
            Run("-d", db, "-q", "items", "-o", path, "-h");
            var (code, lines) = Run("-d", db, "-q", "items", "-o", path);
            Assert.Equal(0, code);
            // With -o the rows go to the file, so the console shows only the completion message.
            Assert.Single(lines);
            Assert.StartsWith("2 件のエクスポートが完了しました。", lines[0]);
            Assert.Equal(new[] { "1,日本語,2.5", "2,\"a,\"\"b\"\"\"," }, File.ReadAllLines(path, Encoding.GetEncoding("Shift_JIS")));
        }

        [Fact]
        public void WithoutDatabaseQueryRunsInEmptyDatabase()
        {
            // With no -d the query still runs and returns its one value.
            var (code, lines) = Run("-q", "SELECT 1 AS one");
            Assert.Equal(0, code);
            Assert.Equal("1", lines[0]);
        }

        [Fact]
        public void UnknownTableOrDatabaseIsAnError()
        {
            var (code, lines) = Run("-d", db, "-q", "missing");
            Assert.Equal(1, code);
            Assert.Contains(lines, l => l.Contains("no such table: missing"));

            string absent = Path.Combine(folder, "absent.db");
            (code, lines) = Run("-d", absent, "-q", "items");
            Assert.Equal(1, code);
            Assert.NotEmpty(lines);
            // The run against a missing database must fail without creating that file.
            Assert.False(File.Exists(absent));
        }
    }
}
