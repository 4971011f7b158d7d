/*
 * Puts the command-line text through CrytoHelper.Encrypt and Decrypt and prints both results. It
 * then creates a fresh database file in the temp folder, inserts two named rows that both hold the
 * same cipher, and reads them back through DbHelper.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataCollection.Helper;

namespace DataCollection.Example
{
    /// <summary>
    /// Encrypts and decrypts the text given on the command line, then stores two rows in a
    /// SQLite file and prints them with their count.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no arguments the text is "hello"; several arguments are joined with single
            // spaces, so the arguments a and b give "a b".
            var text = args.Length > 0 ? string.Join(" ", args) : "hello";
            var cipher = CrytoHelper.Encrypt(text);
            Console.WriteLine($"encrypted: {cipher}");
            Console.WriteLine($"decrypted: {CrytoHelper.Decrypt(cipher)}");

            var db = Path.Combine(Path.GetTempPath(), "DataCollectionExample.db");
            // File.Delete does not throw for a missing file, and starting fresh lets CREATE TABLE
            // succeed on every run and keeps the printed count at 2.
            File.Delete(db);
            DbHelper.Instance.InitializeDbFile(db, "CREATE TABLE items (name TEXT, value TEXT)");
            foreach (var name in new[] { "first", "second" })
            {
                DbHelper.Instance.ExecuteSqlNonQuery(db, "INSERT INTO items VALUES (@name, @value)",
                    new Dictionary<string, object> { { "@name", name }, { "@value", cipher } });
            }

            foreach (var row in DbHelper.Instance.ExecuteSqlWithQuery(db, "SELECT name, value FROM items"))
            {
                Console.WriteLine($"row: {string.Join(" | ", row)}");
            }
            Console.WriteLine($"count: {DbHelper.Instance.QueryDataCount(db, "SELECT COUNT(*) FROM items")}");
        }
    }
}
