/*
 * Reads the KetNoi connection string from the application config. LayConnect builds an unopened
 * SqlConnection from it. ExecuteDataTable runs a query into a new DataTable, and the adapter opens
 * and closes its own connection.
 */
namespace CauHinhSerVer_version2
{
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;

    public class clsKetNoi
    {
        private string connectionString = ConfigurationManager.ConnectionStrings["KetNoi"].ConnectionString;

        public static SqlConnection LayConnect(clsKetNoi ketNoi)
        {
            return new SqlConnection(ketNoi.connectionString);
        }

        public DataTable ExecuteDataTable(string sql)
        {
            DataTable table = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(sql, this.connectionString))
            {
                da.Fill(table);
            }
            return table;
        }
    }
}
