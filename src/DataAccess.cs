/*
 * Builds SQL Server connection strings and checks that a connection made with one is usable for
 * event sessions. TestConnectionString opens the connection, rejects servers whose major version
 * is 10 or lower, then rejects logins lacking both required server permissions, and returns the
 * major version. Any failure surfaces as an exception to the caller.
 */
using System;
using System.Data;
using System.Windows;
using System.Data.SqlClient;
using System.Windows.Forms;
using XEventsProfiler.Properties;

namespace XEventsProfiler
{
    class DataAccess
    {
        public static TracerX.Logger Log = TracerX.Logger.GetLogger("DataAccess");
        #region Connection String
      

        /// <summary>
        /// Get the connection string to connect to an instance
        /// </summary>
        /// <param name="serverInstance">The server instance to connect</param>
        /// <returns>The connection string</returns>
        public static string GetConnectionString(string authType, string user, string pwd, string serverInstance, string dbName, int timeOut)
        {
            SqlConnectionStringBuilder connstrBuilder = new SqlConnectionStringBuilder();
            connstrBuilder.DataSource = serverInstance;
            connstrBuilder.InitialCatalog = "master";
            // Windows Authentication
            if (authType == SessionInfo.WINDOWS_AUTHENTICATION)
            {
                connstrBuilder.IntegratedSecurity = true;
            }
            // SQL Authentication
            else if (authType == SessionInfo.SQL_AUTHENTICATION)
            {
                connstrBuilder.IntegratedSecurity = false;
                connstrBuilder.UserID = user;
                connstrBuilder.Password = pwd;
            }

            connstrBuilder.ApplicationName = Resources.FullProductName;

            return connstrBuilder.ConnectionString;
        }

        /// <summary>
        /// ServerVersion is a dotted string; only its first token is parsed, so "11.0.2100" gives
        /// 11. Any result of 10 or lower throws.
        /// </summary>
        private static int TestServerVersion(SqlConnection conn)
        {
            var version = conn.ServerVersion;
            var tokens = version.Split(new string[] { "." }, StringSplitOptions.None);
            int majorVersion = Int32.Parse(tokens[0]);

            if (majorVersion <= 10)
            {
                throw new Exception("You are attempting to connect to a version of SQL Server not supported by this tool. Please use SQL Server version 2012 or newer.");
            }
            return majorVersion;
        }

        /// <summary>
        /// Counts how many of the two named permissions the current login holds at server scope.
        /// Only an exact count of 2 passes, so holding just one throws.
        /// </summary>
        private static void TestLoginPermission(SqlConnection conn)
        {
            string permissionCount;
            string sql = "SELECT count(permission_name) FROM fn_my_permissions(NULL, 'SERVER') WHERE permission_name in ('ALTER ANY EVENT SESSION', 'VIEW SERVER STATE') ";

            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = 5; //  in seconds
                // ExecuteScalar returns the single count, and it is compared as text.
                permissionCount = cmd.ExecuteScalar().ToString();
            }

            if (permissionCount != "2")
            {
                throw new Exception("In order to run an event session against SQL Server you must be a member of sysadmin fixed server role or have 'ALTER ANY EVENT SESSION' and 'VIEW SERVER STATE' permissions.");
            }
        }

        /// <summary>
        /// Order matters: the version check runs before the permission query, so an old server is
        /// reported as unsupported rather than as a permissions problem.
        /// </summary>
        public static int TestConnectionString(string connString)
        {
            using (SqlConnection conn = new SqlConnection(connString))
            {
                conn.Open();
                int sqlMajorVersion = TestServerVersion(conn);
                TestLoginPermission(conn);
                conn.Close();
                return sqlMajorVersion;
            }
        }
        #endregion
    }
}
