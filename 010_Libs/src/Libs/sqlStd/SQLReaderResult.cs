/*
 * Carries the outcome of one executed SQLQuery. Depending on the query's Type, only DataReader,
 * SqlNbRowAltered or ScalarResult is set, and the others keep their defaults. NonQuery expects the
 * Int32 count from ExecuteNonQuery. TraitmentData is a free slot for handlers.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace RepGestionSQL
{
    public class SQLReaderResult
    {
        public readonly SQLQuery Query;
        public readonly IDataReader DataReader;
        public readonly int SqlNbRowAltered;
        public readonly object ScalarResult;

        public object TraitmentData;

        public SQLReaderResult(SQLQuery Query, Object Obj)
        {
            this.Query = Query;
            switch (Query.Type)
            {
                case TypeQuery.Query:
                    DataReader = Obj as IDataReader;
                    break;
                case TypeQuery.NonQuery:
                    SqlNbRowAltered = (Int32)Obj;
                    break;
                case TypeQuery.Scalar:
                    ScalarResult = Obj;
                    break;
            }
        }
    }
}
