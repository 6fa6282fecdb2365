/*
 * Writes a 100000-byte buffer through SqlResourceStream in fixed-size chunks and reads it back. It
 * checks the chunk count, the lookup by name, the MD5, a full copy, a seek near the end and the
 * error on an unknown id.
 */
using System;
using System.IO;
using System.Linq;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Sql
{
    [Collection("db")]
    public class SqlResourceStreamTests
    {
        readonly DbFixture _Db;
        public SqlResourceStreamTests(DbFixture db) { _Db = db; }

        [Fact]
        public void FileIsStoredInChunksAndReadBackWithSeek()
        {
            ProgressTraitment t = new ProgressTraitment();
            // The resource header row goes in first under this id; __OpenWrite and the reader are
            // then given the same id.
            string id = Guid.NewGuid().ToString("N");
            byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            new SQLDirectReader(_Db.Pool, TypeQuery.NonQuery, string.Format(
                "INSERT INTO ressource (no_ressource, name, size, md5, mimetype) VALUES ('{0}', 't2-{0}.bin', {1}, 'ABC', 'application/x-test')", id, data.Length)).Execute(t);

            using (SqlResourceStream w = SqlResourceStream.__OpenWrite(t, _Db.Pool, id, 32000))
                w.Write(data, 0, data.Length);
            // With 32000-byte chunks, 100000 bytes make three full chunks (96000) and one of 4000,
            // which gives four ressource_data rows.
            Assert.Equal(4L, SQLDirectReader.Scalar(t, _Db.Pool, "SELECT count(*) FROM ressource_data WHERE no_ressource = '" + id + "'"));

            Assert.Equal(new[] { id }, SqlResourceStream.SearchByName(t, _Db.Pool, "t2-" + id + ".bin"));
            using (SqlResourceStream r = new SqlResourceStream(t, _Db.Pool, id))
            {
                // The MD5 stored as 'ABC' is read back lowercased.
                Assert.Equal("abc", r.MD5);
                MemoryStream copy = new MemoryStream();
                r.CopyTo(copy);
                Assert.Equal(data, copy.ToArray());

                // The position is ten bytes before the end, so a 20-byte read returns only the
                // remaining 10.
                r.Seek(-10, SeekOrigin.End);
                byte[] tail = new byte[20];
                Assert.Equal(10, r.Read(tail, 0, 20));
                Assert.Equal(data.Skip(data.Length - 10), tail.Take(10));
            }
            Assert.Throws<FileNotFoundException>(() => new SqlResourceStream(t, _Db.Pool, "t2-missing"));
        }
    }
}
