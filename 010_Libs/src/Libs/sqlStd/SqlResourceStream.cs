/*
 * Exposes a stored resource as a Stream backed by two tables: ressource holds one metadata row per
 * id, and ressource_data holds the content as chunks tagged with their byte position and size.
 * Opening reads the metadata and throws if the id is absent or quarantined. In read mode the
 * stream is seekable and fetches the chunk covering the current position whenever its buffer runs
 * out. In write mode it fills a buffer and inserts it as a new chunk when more data arrives after
 * it is full, on Flush or on Close. Each database access borrows a pool connection and returns it
 * straight away.
 */
using System;
using System.IO;
using System.Data;
using System.Collections.Generic;
using TemplateObjet.API;
using TemplateObjet;
using logger;
using System.Text;
using NpgsqlTypes;
using Npgsql;

namespace RepGestionSQL
{
    public class SqlResourceStream : Stream
    {
        public const int __DEFAULT_CHUNKSIZE = 256000;
        private const int SQlResourceStream__MODE_READ = 1;
        private const int SQlResourceStream__MODE_WRITE = 2;

        private int _Mode = 0;
        private byte[] _Buffer;
        /// <summary>
        /// _BufferOffset is the next byte to read or write in _Buffer; _BufferLength is how many
        /// bytes of the read buffer are valid, and 0 forces a fetch.
        /// </summary>
        private int _BufferOffset, _BufferLength;
        private bool _Complete;
        /// <summary>
        /// _Position counts bytes read or written through the stream. _WritePosition is where the
        /// next chunk row starts and trails _Position by the bytes not yet flushed.
        /// </summary>
        private long _Length, _Position, _WritePosition;
        private readonly string _Id;
        private string _Name;
        private string _MD5, _MimeType;

        private readonly ISqlConnectionsPool _SqlPool;
        private readonly ProgressTraitment _PgTraitment;

        public string Name { get { return _Name; } }
        public string MimeType { get { return _MimeType; } }
        public DateTime LastModif { get { return _LastModif; } }
        public string MD5 { get { return _MD5; } }

        public override bool CanRead { get { return _Mode == SQlResourceStream__MODE_READ; } }
        public override bool CanSeek { get { return _Mode == SQlResourceStream__MODE_READ; } }
        public override bool CanWrite { get { return _Mode == SQlResourceStream__MODE_WRITE; } }
        public override long Length { get { return _Length; } }
        public bool Complete { get { return _Complete; } }
        public override long Position
        {
            get { return _Position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// Returns the ids of every non-quarantined resource with exactly this name, or an empty
        /// array when none match.
        /// </summary>
        public static string[] SearchByName(ProgressTraitment openTraitment, ISqlConnectionsPool sqlPool, string name)
        {
            List<string> found = new List<string>();
            SQLDirectReader.QuickSql(openTraitment, sqlPool,
                string.Format(@"SELECT no_ressource FROM ressource WHERE name = '{0}' AND quarantaine = 0", FormatString.SqlEscape(name)),
                delegate(IDataReader results)
                {
                    while (results.Read())
                    {
                        found.Add(results.GetString(0));
                    }
                });
            return found.ToArray();
        }

        /// <summary>
        /// Still needs an existing non-quarantined ressource row for the id, since the constructor
        /// checks for it; content is inserted as chunks starting at position 0.
        /// </summary>
        public static SqlResourceStream __OpenWrite(ProgressTraitment openTraitment, ISqlConnectionsPool sqlPool, string id, int chunkSize = __DEFAULT_CHUNKSIZE)
        {
            return new SqlResourceStream(openTraitment, sqlPool, id, SQlResourceStream__MODE_WRITE, chunkSize);
        }

        /// <summary>
        /// Seeking empties the buffer by zeroing _BufferLength, so the next Read fetches the chunk
        /// for the new position.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (!CanSeek) throw new NotSupportedException();
            switch (origin)
            {
                case SeekOrigin.Begin: _Position = offset; break;
                case SeekOrigin.Current: _Position += offset; break;
                case SeekOrigin.End: _Position = Length + offset; break;
                default: throw new NotSupportedException();
            }
            _BufferLength = 0;
            return Position;
        }

        public SqlResourceStream(ProgressTraitment openTraitment, ISqlConnectionsPool sqlPool, string id)
            : this(openTraitment, sqlPool, id, SQlResourceStream__MODE_READ, __DEFAULT_CHUNKSIZE)
        { }
        private DateTime _LastModif = DateTime.UtcNow;

        private SqlResourceStream(ProgressTraitment openTraitment, ISqlConnectionsPool sqlPool, string id, int mode = SQlResourceStream__MODE_READ, int chunkSize = __DEFAULT_CHUNKSIZE)
        {
            // Chunk sizes below an eighth of the default are raised to 32000, so a requested 10000
            // becomes 32000.
            if (chunkSize < __DEFAULT_CHUNKSIZE / 8) chunkSize = __DEFAULT_CHUNKSIZE / 8;
            _Mode = mode;
            _SqlPool = sqlPool;
            _PgTraitment = openTraitment;

            bool found = false;
            SQLDirectReader.QuickSql(_PgTraitment, _SqlPool,
                string.Format(@"SELECT r.no_ressource, r.name, r.size, r.md5, r.mimetype, r.complete, r.t_lastmodif FROM ressource AS r WHERE r.no_ressource = '{0}' AND r.quarantaine = 0", FormatString.SqlEscape(id)),
                delegate(IDataReader results)
                {
                    // If several rows matched, the last one's values are kept; MD5 is stored
                    // lowercased.
                    while (results.Read())
                    {
                        found = true;
                        _Name = results.GetString(1);
                        _Length = results.GetInt64(2);
                        _MD5 = results.GetString(3).ToLower();
                        _MimeType = results.GetString(4);
                        _Complete = results.GetBoolean(5);
                        _LastModif = results.GetDateTime(6);
                    }
                });
            if (!found) throw new FileNotFoundException();
            _Id = id;

            // Read mode starts at position 0 with an empty buffer. Write mode only allocates the
            // chunk buffer; nothing is written until it fills and more data arrives, or until
            // Flush.
            if (_Mode == SQlResourceStream__MODE_READ)
            {
                Seek(0, SeekOrigin.Begin);
            }
            else
            {
                _Buffer = new byte[chunkSize];
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead) throw new NotSupportedException();

            int Delta = 0;
            while (count > 0)
            {
                // When the buffer is exhausted, fetch the chunk whose range
                // position..position+size-1 contains _Position. With 32000-byte chunks and
                // _Position 40000, the row at position 32000 is loaded and reading resumes at
                // offset 8000.
                if (_BufferOffset >= _BufferLength)
                {
                    bool finished = true;
                    SQLDirectReader.QuickSql(_PgTraitment, _SqlPool,
                        string.Format(@"SELECT position, size, data FROM ressource_data WHERE no_ressource = '{0}' AND {1} BETWEEN position AND position + size - 1", FormatString.SqlEscape(_Id), _Position),
                        delegate(IDataReader results)
                        {
                            while (results.Read())
                            {
                                finished = false;
                                long blockPosition = results.GetInt64(0);
                                int blockSize = results.GetInt32(1); // la taille du buffer
                                // The buffer is reallocated only when the chunk size differs from
                                // the current valid length, so chunks of equal size reuse it.
                                if (blockSize != _BufferLength)
                                {
                                    _Buffer = new byte[blockSize];
                                    _BufferLength = blockSize;
                                }
                                results.GetBytes(2, 0, _Buffer, 0, _BufferLength);
                                _BufferOffset = (int)(Position - blockPosition);
                            }
                        }
                        );
                    // No chunk covers the position, at the end of the data or in a gap, so the
                    // call returns what it has copied so far, which is 0 if nothing.
                    if (finished) return Delta;
                }
                // Copies at most what is left in the current chunk; the loop fetches the next
                // chunk for the rest.
                int Copy = count;
                if (Copy > _BufferLength - _BufferOffset) Copy = _BufferLength - _BufferOffset;

                Buffer.BlockCopy(_Buffer, _BufferOffset, buffer, offset, Copy);
                count -= Copy;
                offset += Copy;
                Delta += Copy;
                _Position += Copy;
                _BufferOffset += Copy;
            }
            return Delta;
        }

        /// <summary>
        /// Does nothing; Length only reflects the size read from the metadata row when opening.
        /// </summary>
        public override void SetLength(long value) { }

        /// <summary>
        /// A full buffer is sent only when more bytes arrive, or by Flush or Close. Writing 70000
        /// bytes with 32000-byte chunks inserts rows at positions 0 and 32000 and keeps 6000 bytes
        /// buffered.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite) throw new NotSupportedException();
            while (count > 0)
            {
                int space = _Buffer.Length - _BufferOffset;
                if (space <= 0)
                {
                    _WriteBuffer();
                    space = _Buffer.Length;
                }
                int copy = (count <= space) ? count : space;
                Buffer.BlockCopy(buffer, offset, _Buffer, _BufferOffset, copy);
                offset += copy;
                _BufferOffset += copy;
                count -= copy;
                _Position += copy;
            }
        }

        /// <summary>
        /// Inserts the buffered bytes as one ressource_data row at _WritePosition, with their count
        /// as its size, then advances _WritePosition and empties the buffer. An empty buffer
        /// inserts nothing.
        /// </summary>
        private void _WriteBuffer()
        {
            if (_BufferOffset == 0) return;

            byte[] chunk;
            // A full buffer is sent as is; a partial one is copied so the parameter holds exactly
            // the filled bytes.
            if (_BufferOffset == _Buffer.Length)
            {
                chunk = _Buffer;
            }
            else
            {
                chunk = new byte[_BufferOffset];
                Buffer.BlockCopy(_Buffer, 0, chunk, 0, _BufferOffset);
            }

            #region sql
            StringBuilder sqlQuery = new StringBuilder();
            sqlQuery.Append(@"INSERT INTO ressource_data (no_ressource, position, size, data) VALUES (");
            sqlQuery.Append("'");
            sqlQuery.Append(FormatString.SqlEscape(_Id));
            sqlQuery.Append("'");
            sqlQuery.Append(", ");
            sqlQuery.Append(_WritePosition);
            sqlQuery.Append(", ");
            sqlQuery.Append(_BufferOffset);
            // The bytes go in a bytea parameter, while the id, position and size are written into
            // the SQL text.
            sqlQuery.Append(", :dataBuffer");
            sqlQuery.Append(")");
            #endregion
            string strCmd = sqlQuery.ToString();

            IDbConnection SqlConnection = _SqlPool.GetConnection(_PgTraitment);
            try
            {
                using (IDbCommand cmd = SqlConnection.CreateCommand())
                {
                    cmd.CommandTimeout = 0;
                    IDbDataParameter chunkParameter = new NpgsqlParameter("dataBuffer", NpgsqlDbType.Bytea);
                    chunkParameter.Value = chunk;
                    cmd.Parameters.Add(chunkParameter);
                    _PgTraitment.Logs.Debug("Requête SQL : {0}", strCmd);
                    cmd.CommandText = strCmd;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                _SqlPool.Delock(SqlConnection);
            }
            // Advanced only after the insert succeeds; if it throws, the bytes stay buffered and
            // _WritePosition is unchanged.
            _WritePosition += _BufferOffset;
            _BufferOffset = 0;

        }


        /// <summary>
        /// Only write mode has buffered data; in read mode this does nothing.
        /// </summary>
        public override void Flush()
        {
            if (_Mode == SQlResourceStream__MODE_WRITE)
            {
                _WriteBuffer();
            }
        }

        /// <summary>
        /// Writes any remaining buffered bytes as a final chunk before the base stream closes.
        /// </summary>
        public override void Close()
        {
            Flush();
            base.Close();
        }
    }
}
