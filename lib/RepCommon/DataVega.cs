/*
 * Wraps a provider's IDataReader and forwards every member unchanged, except a few getters that
 * read the raw value instead. For Boolean, DateTime, Decimal, Int32, Int64 and String, those
 * getters turn NULL into a default (false, DateTime.MinValue, 0, null) and convert other column
 * types rather than requiring the exact one. Close and Dispose pass straight through to the
 * wrapped reader.
 */
using System;
using System.Data;

namespace RepCommon
{
    /// <summary>Lecteur de données qui enveloppe celui du fournisseur SQL.</summary>
    public class DataVega : IDataReader
    {
        /// <summary>
        /// Every member delegates to this reader. The wrapper holds no state of its own.
        /// </summary>
        readonly IDataReader _Reader;

        public DataVega(IDataReader reader)
        {
            _Reader = reader;
        }

        /// <summary>
        /// The indexers return raw values, DBNull included, with none of the defaults applied by
        /// the getters below.
        /// </summary>
        public object this[int i] { get { return _Reader[i]; } }
        public object this[string name] { get { return _Reader[name]; } }
        public int Depth { get { return _Reader.Depth; } }
        public bool IsClosed { get { return _Reader.IsClosed; } }
        public int RecordsAffected { get { return _Reader.RecordsAffected; } }
        public int FieldCount { get { return _Reader.FieldCount; } }
        public void Close() { _Reader.Close(); }
        public void Dispose() { _Reader.Dispose(); }
        /// <summary>NULL vaut faux ; un texte (valeur de paramètre) "true"/"false", "t"/"f", "1"/"0" est lu comme booléen.</summary>
        public bool GetBoolean(int i)
        {
            // The raw value is read rather than calling GetBoolean on the provider, so that text
            // and NULL can be handled here.
            object v = _Reader.GetValue(i);
            if (v == DBNull.Value) return false;
            string texte = v as string;
            // Non-text values go through Convert.ToBoolean, so a numeric 0 is false and any other
            // number is true.
            if (texte == null) return Convert.ToBoolean(v);
            // Text is trimmed and lower-cased, so " T " becomes "t" and reads true. Any other
            // text, such as "yes" or "0", reads false rather than throwing.
            texte = texte.Trim().ToLowerInvariant();
            return texte == "true" || texte == "t" || texte == "1";
        }
        public byte GetByte(int i) { return _Reader.GetByte(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return _Reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public char GetChar(int i) { return _Reader.GetChar(i); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return _Reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return _Reader.GetData(i); }
        public string GetDataTypeName(int i) { return _Reader.GetDataTypeName(i); }
        /// <summary>NULL vaut DateTime.MinValue.</summary>
        public DateTime GetDateTime(int i) { return _Reader.IsDBNull(i) ? DateTime.MinValue : _Reader.GetDateTime(i); }
        /// <summary>NULL vaut 0 ; les autres types numériques sont convertis.</summary>
        public decimal GetDecimal(int i) { object v = _Reader.GetValue(i); return v == DBNull.Value ? 0m : Convert.ToDecimal(v); }
        /// <summary>
        /// This getter and the others that simply forward apply no NULL default. They behave
        /// exactly as the wrapped reader does.
        /// </summary>
        public double GetDouble(int i) { return _Reader.GetDouble(i); }
        public Type GetFieldType(int i) { return _Reader.GetFieldType(i); }
        public float GetFloat(int i) { return _Reader.GetFloat(i); }
        public Guid GetGuid(int i) { return _Reader.GetGuid(i); }
        public short GetInt16(int i) { return _Reader.GetInt16(i); }
        /// <summary>NULL vaut 0 ; les autres types numériques sont convertis.</summary>
        public int GetInt32(int i) { object v = _Reader.GetValue(i); return v == DBNull.Value ? 0 : Convert.ToInt32(v); }
        /// <summary>NULL vaut 0 (un enregistrement absent d'un LEFT JOIN) ; les entiers plus petits sont convertis.</summary>
        public long GetInt64(int i) { object v = _Reader.GetValue(i); return v == DBNull.Value ? 0 : Convert.ToInt64(v); }
        public string GetName(int i) { return _Reader.GetName(i); }
        public int GetOrdinal(string name) { return _Reader.GetOrdinal(name); }
        public DataTable GetSchemaTable() { return _Reader.GetSchemaTable(); }
        /// <summary>Toute valeur en texte (les numéros lus en texte, les dates au format SQL : StringSQL.FormatSQLDateTime) ; NULL vaut null.</summary>
        public string GetString(int i)
        {
            object v = _Reader.GetValue(i);
            // DateTime is tested first, so dates always come out in the SQL format rather than
            // through Convert.
            if (v is DateTime) return StringSQL.FormatSQLDateTime((DateTime)v);
            // InvariantCulture keeps the decimal point fixed. For example, 1.5m gives "1.5"
            // whatever the user's culture.
            return v == DBNull.Value ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns DBNull for NULL. Callers wanting defaults must use the typed getters.
        /// </summary>
        public object GetValue(int i) { return _Reader.GetValue(i); }
        public int GetValues(object[] values) { return _Reader.GetValues(values); }
        public bool IsDBNull(int i) { return _Reader.IsDBNull(i); }
        public bool NextResult() { return _Reader.NextResult(); }
        public bool Read() { return _Reader.Read(); }
    }
}
