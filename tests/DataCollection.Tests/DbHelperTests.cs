/*
 * Exercises DbHelper against a fresh SQLite file for each test. It covers parameterized inserts
 * and queries, row counts, and dictionary rows that by default drop rows with an empty column. It
 * also covers how failures differ: failed reads give empty results or zero, while a failed write
 * throws to the caller. Both kinds of failure write an error line to the logger's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataCollection.Helper;
using Xunit;

namespace DataCollection.Tests
{
    public class DbHelperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own database file,
        /// seeded by the constructor and deleted by Dispose.
        /// </summary>
        private readonly string _db = Path.Combine(Path.GetTempPath(), $"dc-{Guid.NewGuid()}.db");

        public DbHelperTests()
        {
            DbHelper.Instance.InitializeDbFile(_db, "CREATE TABLE t (name TEXT, note TEXT)");
            Insert("a", "first");
            // Row b's empty note is what the dictionary-row test relies on to see a row dropped.
            Insert("b", "");
        }

        public void Dispose() => File.Delete(_db);

        private void Insert(string name, string note) =>
            DbHelper.Instance.ExecuteSqlNonQuery(_db, "INSERT INTO t VALUES (@name, @note)",
                new Dictionary<string, object> { { "@name", name }, { "@note", note } });

        [Fact]
        public void RowsAreStoredAndQueriedWithParameters()
        {
            var rows = DbHelper.Instance.ExecuteSqlWithQuery(_db, "SELECT name, note FROM t WHERE name = @name",
                new Dictionary<string, object> { { "@name", "a" } });
            Assert.Single(rows);
            Assert.Equal(new object[] { "a", "first" }, rows[0]);
            Assert.Equal(2, DbHelper.Instance.QueryDataCount(_db, "SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void DictionaryRowsSkipRowsWithEmptyColumnsOnlyWhenAsked()
        {
            // With the default, row b is skipped because its note is empty; passing false as the
            // last argument keeps both rows.
            var kept = DbHelper.Instance.ExecuteSqlWithQuery2(_db, "SELECT name, note FROM t");
            Assert.Single(kept);
            Assert.Equal("first", kept[0]["note"]);
            Assert.Equal(2, DbHelper.Instance.ExecuteSqlWithQuery2(_db, "SELECT name, note FROM t", false).Count);
        }

        [Fact]
        public void BadSqlGivesEmptyResultsAndIsLogged()
        {
            Assert.Empty(DbHelper.Instance.ExecuteSqlWithQuery(_db, "SELECT * FROM missing"));
            Assert.Empty(DbHelper.Instance.ExecuteSqlWithQuery2(_db, "SELECT * FROM missing"));
            Assert.Equal(0, DbHelper.Instance.QueryDataCount(_db, "SELECT COUNT(*) FROM missing"));
            Assert.Contains("[Error] QueryDataCount has exception", File.ReadAllText(Logging.Logger.LogFile));
        }

        [Fact]
        public void FailedWriteReachesTheCallerAndIsLogged()
        {
            Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() =>
                DbHelper.Instance.ExecuteSqlNonQuery(_db, "INSERT INTO missing VALUES (1)"));
            Assert.Contains("[Error] ExecuteSqlNonQuery has exception", File.ReadAllText(Logging.Logger.LogFile));
        }
    }
}
