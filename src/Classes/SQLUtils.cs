using System;
using System.Configuration;
using System.Data.SqlClient;

namespace Garranix.Classes
{
    public static class SQLUtils
    {
        /// <summary>
        /// An open connection to the Openstore database on the server, with the SQL login of the
        /// settings file; null when it can't connect.
        /// </summary>
        public static SqlConnection ConnectToSQLServer(string server)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = "Openstore",
                UserID = ConfigurationManager.AppSettings["SqlUser"],
                Password = ConfigurationManager.AppSettings["SqlPassword"],
                ConnectTimeout = 10,
            };
            var sqlConnection = new SqlConnection(builder.ConnectionString);
            try
            {
                sqlConnection.Open();
                return sqlConnection;
            }
            catch (Exception ex)
            {
                TheLog.WriteLine(LogType.Warning, "Unable to connect to SQL server {0}: {1}", server, ex.Message);
                sqlConnection.Dispose();
                return null;
            }
        }
    }
}
