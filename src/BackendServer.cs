using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace QuaraRen
{
    /// <summary>
    /// The background HTTP API for Android POS devices on the local network, over the SQL Server
    /// database that AppConfig describes: one plain HTTP/1.1 request per connection, answered with
    /// JSON, then the connection is closed.
    /// </summary>
    public static class BackendServer
    {
        private static readonly object _sync = new object();
        private static TcpListener _listener;

        /// <summary>
        /// Never throws, since it runs on a thread-pool thread and in the service's OnStart; a
        /// failure such as a port in use only goes to the log. A second call while running does
        /// nothing.
        /// </summary>
        public static void Start(AppConfig config)
        {
            lock (_sync)
            {
                if (_listener != null) return;
                try
                {
                    // A TcpListener rather than HttpListener, whose wildcard prefixes need
                    // administrator rights while this program runs unelevated from the Run key.
                    TcpListener listener = new TcpListener(IPAddress.Any, config.Port);
                    listener.Start();
                    _listener = listener;
                    new Thread(() => AcceptLoop(listener, config)) { IsBackground = true }.Start();
                    Program.Log("Background API started on port " + config.Port + ".");
                }
                catch (Exception ex)
                {
                    Program.Log("Background API failed to start on port " + config.Port + ": " + ex.Message);
                }
            }
        }

        public static void Stop()
        {
            lock (_sync)
            {
                if (_listener == null) return;
                _listener.Stop();
                _listener = null;
                Program.Log("Background API stopped.");
            }
        }

        public static void Restart(AppConfig config)
        {
            Stop();
            Start(config);
        }

        /// <summary>
        /// The IPv4 address of the first operational, non-loopback interface, one with a gateway
        /// first; it sends no traffic.
        /// </summary>
        public static string GetPrimaryLocalIp()
        {
            string withoutGateway = null;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation addr in props.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (props.GatewayAddresses.Count > 0) return addr.Address.ToString();
                        if (withoutGateway == null) withoutGateway = addr.Address.ToString();
                    }
                }
            }
            catch { }
            return withoutGateway ?? "127.0.0.1";
        }

        /// <summary>
        /// Opens connStr and, where the server opened another database than db, switches to db.
        /// Errors reach the caller.
        /// </summary>
        public static SqlConnection CreateOpenConnection(string connStr, string db)
        {
            SqlConnection conn = new SqlConnection(connStr);
            try
            {
                conn.Open();
                if (!string.IsNullOrEmpty(db) && !string.Equals(conn.Database, db, StringComparison.OrdinalIgnoreCase))
                {
                    conn.ChangeDatabase(db);
                }
                return conn;
            }
            catch
            {
                conn.Dispose();
                throw;
            }
        }

        private static void AcceptLoop(TcpListener listener, AppConfig config)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch
                {
                    // Stop closed the listener.
                    return;
                }
                ThreadPool.QueueUserWorkItem((state) => HandleClient(client, config));
            }
        }

        private static void HandleClient(TcpClient client, AppConfig config)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();

                    // The head is ASCII up to the blank line; the body is Content-Length bytes.
                    StringBuilder head = new StringBuilder();
                    while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
                    {
                        int b = stream.ReadByte();
                        if (b == -1) return;
                        head.Append((char)b);
                    }
                    string[] lines = head.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] requestLine = lines[0].Split(' ');
                    int length = 0;
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            int.TryParse(line.Substring(15).Trim(), out length);
                    }
                    byte[] body = new byte[length];
                    for (int read = 0, n; read < length; read += n)
                    {
                        n = stream.Read(body, read, length - read);
                        if (n <= 0) return;
                    }

                    int status;
                    object result = Route(requestLine[0], requestLine.Length > 1 ? requestLine[1] : "/", body, config, out status);
                    JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                    byte[] json = Encoding.UTF8.GetBytes(serializer.Serialize(result));
                    string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Internal Server Error";
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(json, 0, json.Length);
                }
                catch (Exception ex)
                {
                    Program.Log("Background API request failed: " + ex.Message);
                }
            }
        }

        private static object Route(string method, string target, byte[] body, AppConfig config, out int status)
        {
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            status = 200;

            // How a POS device finds and checks the server.
            if (method == "GET" && path == "/")
            {
                return new Dictionary<string, object>
                {
                    { "status", "running" },
                    { "ip", GetPrimaryLocalIp() },
                    { "port", config.Port },
                    { "server", config.ServerName },
                    { "database", config.DatabaseName }
                };
            }

            if (method == "POST" && path == "/api/query")
            {
                try
                {
                    string database = q < 0 ? null : HttpUtility.ParseQueryString(target.Substring(q + 1))["database"];
                    return RunQuery(Encoding.UTF8.GetString(body), database, config);
                }
                catch (Exception ex)
                {
                    status = 500;
                    return new Dictionary<string, object> { { "error", ex.Message } };
                }
            }

            status = 404;
            return new Dictionary<string, object> { { "error", "Not found: " + method + " " + path } };
        }

        /// <summary>
        /// Runs one SQL batch and returns the rows of its first result set and the rows affected.
        /// </summary>
        private static Dictionary<string, object> RunQuery(string sql, string database, AppConfig config)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqlConnection conn = CreateOpenConnection(config.BuildConnectionString(database), string.IsNullOrEmpty(database) ? config.DatabaseName : database))
            using (SqlCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        // JavaScriptSerializer writes DBNull as null.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row[reader.GetName(i)] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                    // The rest of the batch still runs, and its errors still count.
                    while (reader.NextResult()) { }
                    reader.Close();
                    return new Dictionary<string, object> { { "rows", rows }, { "rowsAffected", reader.RecordsAffected } };
                }
            }
        }
    }
}
