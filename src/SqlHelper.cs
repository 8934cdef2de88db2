/*
 * Runs one SQL statement against PostgreSQL, opening a new connection from the configured
 * connection string for each call and disposing it afterwards.
 */
using System.Configuration;
using Npgsql;

namespace ASP
{
    public class SqlHelper
    {
        //连接字符串见 Web.config
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        public int ExecuteNonQuery(string sql)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
