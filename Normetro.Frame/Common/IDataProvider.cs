using System.Data;

namespace Normetro.Frame.Common
{
    /// <summary>
    /// The gateway to the ERP database. Procedure forms (ExecuteX) call a stored procedure and
    /// take each result set it returns as one table; the Str/Sql forms run SQL text whose :1, :2
    /// (or :p1) placeholders are bound to the 1st, 2nd argument.
    /// </summary>
    public interface IDataProvider
    {
        string POSTURL { get; }

        string ExecuteScalar(string proc, params object[] args);
        string ExecuteScalarStr(string sql, params object[] args);
        string ExecuteScalarSql(string sql, params object[] args);
        int ExecuteNonQuery(string proc, params object[] args);
        int ExecuteNonQueryStr(string sql, params object[] args);
        DataSet ExecuteDataSet(string proc, params object[] args);
        DataSet ExecuteDataSetMT(string proc, int tables, params object[] args);
        DataSet ExecuteDataSetStr(string sql, params object[] args);
        DataSet ExecuteDataSetStrMT(string sql, int tables = 0, params object[] args);
        DataSet ExecuteDataSetSql(string sql, params object[] args);
        DataSet ExecuteDataSetSqlMT(string sql, int tables, params object[] args);
        DataTable ExecuteDataTable(string proc, params object[] args);
        DataTable ExecuteDataTableStr(string sql, params object[] args);
        DataSet ExecuteTrans(string proc, params object[] args);
        DataSet ExecuteTransMT(string proc, int tables, params object[] args);
        DataSet ExecuteTransSql(string sql, params object[] args);
        DataSet ExecuteTransSqlMT(string sql, int tables, params object[] args);
        DataRow ExecuteDataRow(string proc, params object[] args);
        DataRow ExecuteDataRowStr(string sql, params object[] args);
        string GetSysVar(int code, int cid);
        DataTable GetSysVars(string codes, int cid);
    }
}
