/*
 * Creates small databases that each hold one known note row under an encryption type, then checks
 * the raw file and which passwords open it. CreateWithNote builds, fills and closes a database and
 * returns its path. Connect prepares a non-exclusive connection with a given password. ReadNote
 * reads the row through SQL, and FileHoldsNote scans the file bytes. The Ddex tests reuse Connect
 * to open a database created from the UI.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Fenviria.TurboDBManaged;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Rijndael databases report AES once reopened, which is why the expected type is a
        /// separate argument.
        /// </summary>
        [Theory]
        [InlineData(EncryptionType.Fast, EncryptionType.Fast)]
        [InlineData(EncryptionType.AES, EncryptionType.AES)]
        [InlineData(EncryptionType.Rijndael, EncryptionType.AES)]
        public void EncryptedDatabaseHidesItsRowsAndOpensOnlyWithItsPassword(EncryptionType type, EncryptionType reported)
        {
            string path = CreateWithNote(type);
            // The note must not appear in the encrypted file at either byte alignment.
            Assert.False(FileHoldsNote(path));
            using (TurboDBConnection connection = Connect(path, "pw"))
            {
                connection.Open();
                Assert.Equal(reported, connection.EncryptionType);
                Assert.Equal("Meet at noon", ReadNote(connection));
            }
            // A wrong password and no password at all must both fail on Open with the encryption
            // exception.
            foreach (string wrong in new[] { "wrong", null })
                using (TurboDBConnection connection = Connect(path, wrong))
                    Assert.Throws<TurboDBEncryptionException>(() => connection.Open());
        }

        [Theory]
        [InlineData(EncryptionType.None)]
        [InlineData(EncryptionType.Default)]
        public void UnencryptedDatabaseKeepsPlainRowsAndNeedsNoPassword(EncryptionType type)
        {
            string path = CreateWithNote(type);
            Assert.True(FileHoldsNote(path));
            using (TurboDBConnection connection = Connect(path, null))
            {
                connection.Open();
                Assert.Equal("Meet at noon", ReadNote(connection));
            }
        }

        [Fact]
        public void CompressAfterCreateTableReopensWithTheDatabasePassword()
        {
            string path = CreateWithNote(EncryptionType.AES);
            using (TurboDBConnection connection = Connect(path, "pw"))
            {
                connection.Open();
                // Creating a table and then compressing must still leave the note readable on the
                // same connection.
                TempDb.Execute(connection, "CREATE TABLE Extra (A Integer)");
                connection.CompressDatabase();
                Assert.Equal("Meet at noon", ReadNote(connection));
            }
        }

        [Fact]
        public void UnknownEncryptionTypeIsRefused()
        {
            TurboDBConnection connection = new TurboDBConnection(TempDb.NewPath());
            // Setting Unknown is accepted; the refusal comes only when CreateDatabase runs.
            connection.EncryptionType = EncryptionType.Unknown;
            Assert.Throws<TurboDBException>(() => connection.CreateDatabase());
        }

        [Fact]
        public void PasswordNeededSuppliesThePasswordAndOpenRetries()
        {
            string path = CreateWithNote(EncryptionType.AES);
            List<string> asked = new List<string>();
            using (TurboDBConnection connection = Connect(path, null))
            {
                // The first answer is wrong and asks for a retry, and the second is right. The
                // handler runs twice, both times for table Note, before Open succeeds.
                connection.PasswordNeeded += (s, e) => { asked.Add(e.TableName); e.Password = asked.Count == 1 ? "wrong" : "pw"; e.Retry = true; };
                connection.Open();
                Assert.Equal("Meet at noon", ReadNote(connection));
            }
            Assert.Equal(new[] { "Note", "Note" }, asked);
            using (TurboDBConnection connection = Connect(path, null))
            {
                // Supplying the right password without setting Retry still leaves Open failing.
                connection.PasswordNeeded += (s, e) => e.Password = "pw";
                Assert.Throws<TurboDBEncryptionException>(() => connection.Open());
            }
        }

        private static string CreateWithNote(EncryptionType type)
        {
            string path = TempDb.NewPath();
            // The creator is never opened; only its type, its password and CreateDatabase are
            // used.
            TurboDBConnection creator = new TurboDBConnection(path);
            creator.EncryptionType = type;
            creator.SetPassword("pw");
            creator.CreateDatabase();
            using (TurboDBConnection connection = Connect(path, "pw"))
            {
                connection.Open();
                TempDb.Execute(connection, "CREATE TABLE Note (Body WChar(40))");
                TurboDBCommand insert = new TurboDBCommand("INSERT INTO Note VALUES(@body)", connection);
                insert.Parameters.Add(new TurboDBParameter("@body", "Meet at noon"));
                insert.ExecuteNonQuery();
                // Both Close and CloseDatabase run before the path is returned for raw reads and
                // new connections.
                connection.Close();
                connection.CloseDatabase();
            }
            return path;
        }

        internal static TurboDBConnection Connect(string path, string password)
        {
            TurboDBConnection connection = new TurboDBConnection(path);
            connection.Exclusive = false;
            connection.SetPassword(password);
            Licence.Pass();
            return connection;
        }

        private static string ReadNote(TurboDBConnection connection)
        {
            return (string)new TurboDBCommand("SELECT Body FROM Note", connection).ExecuteScalar();
        }

        private static bool FileHoldsNote(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Decodes the bytes as UTF-16 from offset 0 and from offset 1, so the note is found
            // whether its characters start on an even or an odd byte. Text stored at offset 7, for
            // example, only lines up in the second decode.
            return Encoding.Unicode.GetString(bytes).Contains("Meet at noon") || Encoding.Unicode.GetString(bytes, 1, bytes.Length - 1).Contains("Meet at noon");
        }
    }
}
