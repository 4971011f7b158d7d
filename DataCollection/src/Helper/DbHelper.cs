/*
 * Runs SQL against a SQLite database file and opens a new connection for each call, so no
 * connection or transaction lasts across calls. Statements can take a dictionary that maps
 * parameter names to values. Queries return each row either as an array of values or as a
 * dictionary keyed by column name. Errors are handled differently by each method:
 * ExecuteSqlNonQuery logs and rethrows, while the others log and return an empty or partial list
 * or a zero count.
 */
using Microsoft.Data.Sqlite;
using Logging;
using System;
using System.Collections.Generic;

namespace DataCollection.Helper
{
    public class DbHelper
    {
        /// <summary>
        /// The class keeps no fields, so this shared instance and any new instance behave the same.
        /// </summary>
        public static DbHelper Instance { get; } = new DbHelper();

        public DbHelper() { }

        /// <summary>
        /// Runs one setup statement. A failure is only logged, so the caller receives no error and
        /// execution continues.
        /// </summary>
        public void InitializeDbFile(string strDBFile, string strCommand)
        {
            Logger.Log(Logger.LogSeverity.Info, "InitializeDbFile begin");
            try
            {
                // In its default mode, Microsoft.Data.Sqlite creates the database file on open if
                // it does not exist.
                using (var db =
                    new SqliteConnection($"Filename={strDBFile}"))
                {
                    db.Open();

                    SqliteCommand createTable = new SqliteCommand(strCommand, db);

                    createTable.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "InitializeDbFile has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, $"InitializeDbFile end");
        }

        public void ExecuteSqlNonQuery(
            string strDBFile, string strCommand, Dictionary<string, object> paramsDict = null)
        {
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlNonQuery begin");
            try
            {
                using (var db =
                    new SqliteConnection($"Filename={strDBFile}"))
                {
                    db.Open();

                    SqliteCommand command = new SqliteCommand();
                    command.Connection = db;
                    command.CommandText = strCommand;
                    // Each key is bound as a parameter name and must match a placeholder in the
                    // SQL text. A null dictionary runs the statement with no parameters.
                    if (paramsDict != null)
                    {
                        foreach (KeyValuePair<string, object> entry in paramsDict)
                        {
                            command.Parameters.AddWithValue(entry.Key, entry.Value);
                        }
                    }

                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ExecuteSqlNonQuery has exception: " + ex.Message);
                // The exception is rethrown, so callers of writes see the failure; this is the
                // only method here that does so.
                throw;
            }
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlNonQuery end");
        }

        /// <summary>
        /// Returns one object array per row, with values in column order. SQL NULL values come back
        /// as DBNull.Value. If an error occurs partway through, the rows already read are still
        /// returned.
        /// </summary>
        public List<object[]> ExecuteSqlWithQuery(
            string strDBFile, string strCommand, Dictionary<string, object> paramsDict = null)
        {
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlWithQuery begin");
            List<object[]> retList = new List<object[]>();
            try
            {
                using (var db =
                   new SqliteConnection($"Filename={strDBFile}"))
                {
                    db.Open();

                    var command = new SqliteCommand(strCommand, db);
                    if (paramsDict != null)
                    {
                        foreach (KeyValuePair<string, object> entry in paramsDict)
                        {
                            command.Parameters.AddWithValue(entry.Key, entry.Value);
                        }
                    }

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The field count is read for each row, so every array has the same
                            // width as the result set.
                            int fieldCount = reader.FieldCount;
                            var objs = new object[fieldCount];
                            for (int i = 0; i < fieldCount; ++i)
                            {
                                objs[i] = reader.GetValue(i);
                            }

                            retList.Add(objs);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ExecuteSqlWithQuery has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlWithQuery end");
            return retList;
        }

        /// <summary>
        /// Accepts no parameter dictionary and returns each row as a dictionary that maps column
        /// name to value.
        /// </summary>
        public List<Dictionary<string, object>> ExecuteSqlWithQuery2(
            string strDBFile, string strCommand, bool skipNullData = true)
        {
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlWithQuery begin");
            List<Dictionary<string, object>> retList = new List<Dictionary<string, object>>();
            try
            {
                using (var db =
                   new SqliteConnection($"Filename={strDBFile}"))
                {
                    db.Open();

                    var command = new SqliteCommand(strCommand, db);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            bool hasNullData = false;
                            int fieldCount = reader.FieldCount;
                            Dictionary<string, object> subDict = new Dictionary<string, object>();
                            for (int i = 0; i < fieldCount; ++i)
                            {
                                // DBNull turns into an empty string here. With skipNullData set,
                                // any NULL or empty-text column drops the whole row: a row (1,
                                // NULL, 'a') is left out. With skipNullData false, the same row
                                // becomes a dictionary that keeps DBNull for the second column.
                                var value = reader.GetValue(i).ToString();
                                if (skipNullData && (string.IsNullOrEmpty(value)))
                                {
                                    hasNullData = true;
                                    continue;
                                }
                                // Add throws if a column name repeats. That ends the read, and the
                                // method returns the rows collected so far.
                                subDict.Add(reader.GetName(i), reader.GetValue(i));
                            }

                            // A row is added only when none of its columns was skipped, so a
                            // dictionary never contains just some of a row's columns.
                            if (!hasNullData) retList.Add(subDict);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "ExecuteSqlWithQuery has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, "ExecuteSqlWithQuery end");
            return retList;
        }

        public int QueryDataCount(string strDBFile, string strCommand)
        {
            long retCount = 0;

            try
            {
                using (var db =
                   new SqliteConnection($"Filename={strDBFile}"))
                {
                    db.Open();

                    var command = new SqliteCommand(strCommand, db);
                    command.CommandText = strCommand;

                    // ExecuteScalar returns a boxed long for SQLite integers such as a COUNT
                    // result. A NULL result, an empty result or a non-integer result fails this
                    // cast, and the method then returns 0.
                    retCount = (long)command.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "QueryDataCount has exception: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Info, $"QueryDataCount end, count {retCount}");
            // The count is narrowed from long to int for callers.
            return (int)retCount;
        }
    }
}
