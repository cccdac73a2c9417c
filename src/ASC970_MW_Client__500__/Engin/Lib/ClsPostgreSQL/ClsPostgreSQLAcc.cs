/*
 * Reads alarm log rows from a PostgreSQL server through Npgsql and checks whether a server is
 * reachable. The caller sets the four public fields, calls PostgreSQLConnect, then GetAlmData on
 * the open connection, and finally PostgreSQLDisconnect or Dispose. IsStatusActive is independent
 * of the connection and only probes the TCP port, so it can choose between servers before
 * connecting.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Net.Sockets;
using Npgsql;

namespace ASM970.Lib.ClsPostgreSQL
{
    public class ClsPostgreSQLAcc : IDisposable
    {
        private const int PORT = 5432;
        private const int STATUS_TIMEOUT_MS = 1000;

        /// <summary>
        /// Null before PostgreSQLConnect, and again after a failed connect or a disconnect.
        /// </summary>
        private NpgsqlConnection conn;

        public string DBName;
        public string ServerIPAddr;
        public string UserName;
        public string Password;

        //Whether the PostgreSQL server at ipaddr answers on its port.
        public bool IsStatusActive(string ipaddr)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait returns false if the connect has not finished within the timeout; a
                    // refused or failed connect makes Wait throw, and the catch turns that into
                    // false. Leaving the using block closes the socket either way.
                    return client.ConnectAsync(ipaddr, PORT).Wait(STATUS_TIMEOUT_MS);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Returns 0 when connected, -1 when the connection failed.
        public long PostgreSQLConnect()
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = ServerIPAddr;
            builder.Port = PORT;
            builder.Database = DBName;
            builder.Username = UserName;
            builder.Password = Password;

            conn = new NpgsqlConnection(builder.ConnectionString);
            try
            {
                conn.Open();
                return 0;
            }
            catch (Exception)
            {
                // Disposes the half-made connection and clears conn, so a later disconnect does
                // nothing.
                PostgreSQLDisconnect();
                return -1;
            }
        }

        //The alarm log rows of the given logical alarm ids between startTime and endTime, oldest first, as AlmResult.
        public void GetAlmData(string[] almid, DateTime startTime, DateTime endTime, out ArrayList result)
        {
            result = new ArrayList();

            // BETWEEN includes both ends, and ORDER BY date gives oldest first; with a 10:00 to
            // 11:00 window, a row at 12:00 is left out.
            using (NpgsqlCommand cmd = new NpgsqlCommand(
                "SELECT lalm, date, action FROM alarmlog WHERE lalm = ANY(@almid) AND date BETWEEN @start AND @end ORDER BY date", conn))
            {
                cmd.Parameters.AddWithValue("almid", almid);
                cmd.Parameters.AddWithValue("start", startTime);
                cmd.Parameters.AddWithValue("end", endTime);

                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        AlmResult ret = new AlmResult();
                        ret.lalm = reader.GetString(0);
                        ret.date = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        ret.action = reader.GetString(2);
                        result.Add(ret);
                    }
                }
            }
        }

        public void PostgreSQLDisconnect()
        {
            if (conn != null)
            {
                conn.Dispose();
                conn = null;
            }
        }

        public void Dispose()
        {
            PostgreSQLDisconnect();
        }
    }
}
