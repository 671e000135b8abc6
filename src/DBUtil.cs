/*
 * Runs a named stored procedure on an open connection the caller supplies. Both public methods
 * build the command through Command; one returns the reader and the other the first column of the
 * first row.
 */
using System.Data;
using System.Data.SqlClient;
namespace MinoTia.Security.Authorization.DataUtil
{
    /// <summary>
    /// Runs stored procedures on an open connection; a null parameter array means no parameters
    /// </summary>
    public static class DBUtil
    {
        public static SqlDataReader ExecuteReader(SqlConnection conn, string procName, SqlParameter[] parameters)
        {
            // The command is not disposed here, so the caller owns the returned reader and must
            // close it.
            return Command(conn, procName, parameters).ExecuteReader();
        }

        public static object ExecuteScalar(SqlConnection conn, string procName, SqlParameter[] parameters)
        {
            using (SqlCommand cmd = Command(conn, procName, parameters))
                return cmd.ExecuteScalar();
        }

        private static SqlCommand Command(SqlConnection conn, string procName, SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand(procName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            return cmd;
        }
    }
}
